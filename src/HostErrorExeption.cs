/*
 * An exception holding a HostError and a text. Message is built from both each time it is read,
 * and the base constructor receives no message.
 */
using System;

namespace FenteFen
{
    public class HostErrorExeption : Exception
    {
        public HostErrorExeption(HostError error, string additionalInformation)
        {
            Error = error;
            AdditionalInformation = additionalInformation;
        }

        public override string Message
        {
            get { return String.Format("'HostErrorExeption. was thrown. Type of error is '{0}', subtype is {1}", Error, AdditionalInformation); }
        }

        public HostError Error { get; private set; }

        public string AdditionalInformation { get; private set; }
    }
}

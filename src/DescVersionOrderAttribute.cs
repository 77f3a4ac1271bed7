/*
 * Marks a CmdDesc type with a version number. DescContainer lists such types after all others,
 * grouped by ascending version, unless the type also has AssemblyIndexOrder.
 */
using System;

namespace FenteFen
{
    #region + DescVersionOrderAttribute +

    public class DescVersionOrderAttribute : Attribute
    {
        #region + Constructor +

        public DescVersionOrderAttribute(int version)
        {
            this.DescVersion = version;
        }

        #endregion

        public int DescVersion { get; private set; }
    }

    #endregion
}

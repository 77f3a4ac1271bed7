using System;

namespace FenteFen
{
    #region + AssemblyIndexOrderAttribute +

    /// <summary>
    /// Types with this attribute get the first ids of their container, in ascending
    /// AssemblyIndexOrder.
    /// </summary>
    public class AssemblyIndexOrderAttribute : Attribute
    {
        #region + Constructor +

        public AssemblyIndexOrderAttribute(int order)
        {
            this.AssemblyIndexOrder = order;
        }

        #endregion

        public int AssemblyIndexOrder { get; private set; }
    }

    #endregion
}

namespace FenteFen
{
    #region + CmdHandlerBase +

    /// <summary>
    /// Runs a received desc. CommandController attaches one handler to each desc it creates.
    /// </summary>
    public abstract class CmdHandlerBase
    {
        #region + PublicMethods +

        public void SetDesc(CmdDesc desc)
        {
            this.m_desc = desc;
        }

        public abstract void Execute();

        #endregion

        #region + Protected Fields +

        protected CmdDesc m_desc;

        #endregion
    }

    #endregion

    #region + CmdHandler +

    /// <summary>
    /// A game's handler derives from CmdHandler of its desc type and gets that desc typed.
    /// </summary>
    public abstract class CmdHandler<TDesc> : CmdHandlerBase
        where TDesc : CmdDesc
    {
        #region + Public properties (get) +

        public TDesc Desc
        {
            get { return (TDesc)this.m_desc; }
        }

        #endregion
    }

    #endregion
}

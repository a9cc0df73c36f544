namespace Halfling.Network
{
    /// <summary>
    /// A <see cref="SplitChannel"/> uses exactly one underlying channel, but allows
    /// the user to format messages into 2 "logical channels" going over the wire so
    /// that they are more organized/managable for users.
    /// 
    /// Every message sent by the underlying networking library must be prefaced with
    /// an identifier sent along to identify that particular message's purpose.
    /// </summary>
    /// <typeparam name="TIdentifier">Any type of data to identify a logical channel.</typeparam>
    public abstract partial class SplitChannel<TIdentifier> : ChannelBase
    {
        #region protected constructors
        /// <summary>
        /// constructor.
        /// </summary>
        /// <param name="id">The identifier for this logical channel.</param>
        protected SplitChannel( TIdentifier id )
        {
            // Each instance is one logical channel. UniqueID is the identifier that prefixes its
            // messages on the shared underlying channel.
            UniqueID = id;
        }
        #endregion

        /// <summary>
        /// The identifier of this logical channel.
        /// </summary>
        public TIdentifier UniqueID { get; }
    }
}

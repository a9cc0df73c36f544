using System;

namespace Halfling.Network.Rpc
{
    /// <summary>
    /// When applied to a property or field that is an instance of an object, and that
    /// object contains fields and properties with RPC invokers in it, this attribute
    /// will expose those invoker members as their own.
    /// 
    /// For example:
    /// <code>
    /// class MyClass {
    ///   [RpcObject]
    ///   RpcList&lt;Int32&gt; myRpcList = new RpcList&lt;Int32&gt;(...);
    /// }
    /// 
    /// //The members below can be registered seperately.
    /// manager.RegisterAll(className, new MyClass());
    /// 
    /// //The members below are registered together.
    /// manager.RegisterAll(className, myRpcList)
    /// </code>
    /// 
    /// This is useful when RpcInvokers are provided by other utility classes such as
    /// <see cref="RpcCollectionWrapper&lt;TItem, TList&gt;"/>. For example, if an RpcList was
    /// defined inside of a class but we did not apply this attribute, the collection's methods
    /// would not be directly registerable since they are registered under the instance
    /// of the class instead of the individual collection.
    /// 
    /// The class this is applied to need not to be an RPC-enabled class so long as it
    /// contains RPC members within its fields and properties.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property | AttributeTargets.Field )]
    public class RpcObjectAttribute : Attribute
    {
        /// <summary>
        /// Its presence makes registration look inside the member's object and register the RPC
        /// invokers found there, under the member's name (or <see cref="Prefix"/>) and a dot.
        /// </summary>
        public RpcObjectAttribute()
        {
        }

        /// <summary>
        /// The name the object's RPCs are registered under, instead of the member's name.
        /// </summary>
        public String? Prefix { get; set; }
    }
}

/*
 * Declares the WCF service contract, with an explicit namespace, that HelloWorldService
 * implements.
 */
using System.ServiceModel;


namespace WCF.Service
{
    //服务契约 你可以放回多个契约，一个类可以实现多个服务接口，当Name属性和Namespace属性不指定时，默认是当前Class的Name和当前命名空间  
    [ServiceContract(Namespace = "www.cnblogs.com")]
    public interface IHelloWorldService
    {
        //对应操作的服务契约 方法操作定义为服务  
        [OperationContract]
        string SayHello(string str);
        /// <summary>
        /// Student can be returned because it is marked DataContract, so its DataMember properties
        /// are serialized.
        /// </summary>
        [OperationContract]
        Student Say();
    }
   
}

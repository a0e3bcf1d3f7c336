[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(Namespace="www.cnblogs.com", ConfigurationName="IHelloWorldService")]
public interface IHelloWorldService {
    
    [System.ServiceModel.OperationContractAttribute(Action="www.cnblogs.com/IHelloWorldService/SayHello", ReplyAction="www.cnblogs.com/IHelloWorldService/SayHelloResponse")]
    string SayHello(string str);
    
    [System.ServiceModel.OperationContractAttribute(Action="www.cnblogs.com/IHelloWorldService/SayHello", ReplyAction="www.cnblogs.com/IHelloWorldService/SayHelloResponse")]
    System.Threading.Tasks.Task<string> SayHelloAsync(string str);
    
    [System.ServiceModel.OperationContractAttribute(Action="www.cnblogs.com/IHelloWorldService/Say", ReplyAction="www.cnblogs.com/IHelloWorldService/SayResponse")]
    WCF.Service.Student Say();
    
    [System.ServiceModel.OperationContractAttribute(Action="www.cnblogs.com/IHelloWorldService/Say", ReplyAction="www.cnblogs.com/IHelloWorldService/SayResponse")]
    System.Threading.Tasks.Task<WCF.Service.Student> SayAsync();
}

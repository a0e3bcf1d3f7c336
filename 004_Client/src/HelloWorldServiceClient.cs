// The proxy of IHelloWorldService, in the shape svcutil generates; both console clients
// (004_Client and 002_ClientByWeb) compile this one file.

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public partial class HelloWorldServiceClient : System.ServiceModel.ClientBase<IHelloWorldService>, IHelloWorldService {
    
    public HelloWorldServiceClient() {
    }
    
    public string SayHello(string str) {
        return base.Channel.SayHello(str);
    }
    
    public System.Threading.Tasks.Task<string> SayHelloAsync(string str) {
        return base.Channel.SayHelloAsync(str);
    }
    
    public WCF.Service.Student Say() {
        return base.Channel.Say();
    }
    
    public System.Threading.Tasks.Task<WCF.Service.Student> SayAsync() {
        return base.Channel.SayAsync();
    }
}

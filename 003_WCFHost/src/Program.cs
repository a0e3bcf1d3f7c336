/*
 * Hosts HelloWorldService in a console process: opens the host, prints every endpoint it exposes,
 * then waits on console input so the service keeps listening.
 */
using System;
using System.ServiceModel;
using WCF.Service;
namespace WCF.Host
{
    class Program
    {
        static void Main(string[] args)
        {
            //提供系统提供的宿主对象
            ServiceHost host = new ServiceHost(typeof(HelloWorldService));
            //打开服务
            host.Open();
            Console.WriteLine("服务启动成功......");
            int i=0;
            foreach (var item in host.Description.Endpoints)
            {
                // Incremented before printing, so endpoint numbering starts at 1.
                i++;
                Console.WriteLine("终结点序号:{0},终结点名称:{1},终结点地址:{2},终结点绑定:{3}{4}",i,item.Name,item.Address,item.Binding,Environment.NewLine);
            }
            //让控制台一直保持运行状态
            Console.Read(); 
        }
        
    }
}

/*
 * Calls a remote hello-world service through a client proxy, printing its greeting reply and
 * returned student, then waits for input.
 */
using System;

namespace WCF.ClientByWeb
{
    class Program
    {
        static void Main(string[] args)
        {
            HelloWorldServiceClient helloWorldSvc = new HelloWorldServiceClient();
            var str = helloWorldSvc.SayHello("你好！");
            Console.WriteLine(str);
            var stu = helloWorldSvc.Say();
            Console.WriteLine(stu);
            // Blocks until input arrives, so the console window stays open to show the output.
            Console.Read();
        }
    }
}

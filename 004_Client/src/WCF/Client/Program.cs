/*
 * Calls SayHello and Say through a HelloWorldServiceClient, prints the string reply and the
 * returned Student's fields, then blocks on console input before exiting.
 */
using System;


namespace WCF.Client
{
    class Program
    {
        static void Main(string[] args)
        {
            HelloWorldServiceClient proxy = new HelloWorldServiceClient();
            //调用SayHello操作
            string result = proxy.SayHello("你好！");
            Console.WriteLine(result);
            WCF.Service.Student s = proxy.Say();
            Console.WriteLine("用户名：" + s.UserName + ",年龄：" + s.Age + ",性别：" + s.Gender);
            Console.Read();

        }

    }
}

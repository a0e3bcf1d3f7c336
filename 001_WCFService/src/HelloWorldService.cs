/*
 * Implements the WCF contract with fixed replies: SayHello prefixes the caller's text, and Say
 * builds one Student.
 */
namespace WCF.Service
{
    public class HelloWorldService : IHelloWorldService
    {
        public string SayHello(string str)
        {
            return "您说了：" + str;
        }

        public Student Say()
        {
            // Sets Gender explicitly, overriding Student's UnKnown default.
            Student stu = new Student
            {
                UserName = "alex",
                Age = 20,
                Gender = GenderMode.Man
            };
            return stu;
        }
    }
}

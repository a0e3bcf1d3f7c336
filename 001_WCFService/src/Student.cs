using System.Runtime.Serialization;

namespace WCF.Service
{ 
    /// <summary>  
    /// 学生类  
    /// </summary>  
    [DataContract]
    public class Student
    {
        private string _username;
        /// <summary>
        /// Only members marked DataMember are serialized; the private fields travel through these
        /// properties.
        /// </summary>
        [DataMember]
        public string UserName
        {
            get { return _username; }
            set { _username = value; }
        }
        private int _age;
        [DataMember]
        public int Age
        {
            get { return _age; }
            set { _age = value; }
        }

        private GenderMode _gender = GenderMode.UnKnown;
        /// <summary>  
        /// 枚举类型dataMember  
        /// </summary>  
        [DataMember]
        public GenderMode Gender
        {
            get { return _gender; }
            set { _gender = value; }
        }
    }

    /// <summary>
    /// Members start at 1, so 0 is not a named member; Student starts its Gender at UnKnown.
    /// </summary>
    public enum GenderMode
    {
        /// <summary>
        /// Clients exchange these numbers, so renumbering members breaks existing callers.
        /// </summary>
        Man = 1,
        Woman = 2,
        UnKnown = 3
    }
}

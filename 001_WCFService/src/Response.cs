/*
 * Defines a data-contract reply holding any result, with an error flag and number that default to
 * no error.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace WCF.Service
{
    [DataContract]
    public class Response
    {
        [DataMember]
        public object Result { get; set; }
        [DataMember]
        public bool Error = false;
        [DataMember]
        public int ErrorNumber = 0;
    }
}

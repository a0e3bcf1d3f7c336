/*
 * Declares a private enumeration of ten rights, numbered 0 through 9, that only code inside the
 * GreetingService partial class can use.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon;
using System.Data.SqlClient;
using GemBox.Document;
using System.Web.Script.Serialization;
using WCF.Service.jsonObj;
using AdvancedStringBuilder;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.Web;
using System.Runtime.Serialization.Json;
using GemBox.Pdf;
using static WCF.Service.Helper;
namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        /// <summary>
        /// Every member has an explicit number, so reordering members keeps each value; only
        /// editing a number changes it.
        /// </summary>
        private enum DBRights
        {
            ENTER = 0,
            ADD = 1,
            EDIT = 2,
            DELETE = 3,
            PRINT = 4,
            POST = 5,
            CANCELPOST = 6,
            PRICES = 7,
            REOPEN = 8,
            SANDP = 9
        }
    }
}

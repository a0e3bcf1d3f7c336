/*
 * Result types returned by the storage service. The base class carries an error flag, a number
 * (the HTTP status, or 500 for a caught exception) and a message. Each subclass adds the S3
 * response or URL, which is filled only on success.
 */
using System.Web;

namespace WCF.Service {
    public class StorageServiceResult {
        public bool Error { get; set; } = false;
        public int ErrorNumber { get; set; } = 0;
        /// <summary>
        /// Typed as object, though the service only ever stores strings here.
        /// </summary>
        public object ErrorMessage { get; set; } = "";
    }

    public class S3BucketsResult : StorageServiceResult {
        /// <summary>
        /// Stays null unless the call returned HTTP 200.
        /// </summary>
        public Amazon.S3.Model.ListBucketsResponse Buckets { get; set; } = null;
    }

    public class S3ObjectsResult : StorageServiceResult {
        public Amazon.S3.Model.ListObjectsV2Response Objects { get; set; } = null;
    }

    public class S3CreateBucketResult : StorageServiceResult {
        public Amazon.S3.Model.PutBucketResponse Bucket { get; set; } = null;
    }

    public class S3UploadResult : StorageServiceResult {
        public string ETag { get; set; } = "";
        public string URL { get; set; } = "";
    }

    public class S3LinkResult : StorageServiceResult {
        public string URL { get; set; } = "";
    }
}

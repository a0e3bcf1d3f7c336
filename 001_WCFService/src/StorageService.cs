/*
 * Wraps S3 calls behind a lazily created singleton that reads the endpoint, keys and default
 * bucket from configuration once. Each public method builds a fresh client and makes its calls. A
 * non-200 status or any exception becomes a result with Error set instead of being thrown;
 * exceptions are also written to the error log and reported as 500. Keys lose one leading slash
 * before use. Uploads return a seven-day presigned link and can delete the local file, while
 * GetLink returns a one-minute link.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using System;
using System.IO;
using System.Net;

namespace WCF.Service {
    public sealed class StorageService {
        private static StorageService instance = null;
        private string endpoint = "";
        private string access_key = "";
        private string secret_key = "";

        /// <summary>
        /// Stays empty until the first GetInstance call runs the constructor, because only the
        /// constructor assigns it.
        /// </summary>
        public static string DefaultBucket = "";

        /// <summary>
        /// Runs once per process through GetInstance, so configuration changes made afterwards are
        /// not picked up.
        /// </summary>
        private StorageService() {
            endpoint = Utils.getConfiguration("s3_endpoint").ToString();
            access_key = Utils.getConfiguration("s3_access_key").ToString();
            secret_key = Utils.getConfiguration("s3_secret_key").ToString();
            DefaultBucket = Utils.getConfiguration("s3_bucket").ToString();
        }

        /// <summary>
        /// Each caller disposes the client in its own using block. The region is fixed to EU
        /// Central 1, while ServiceURL sends requests to the configured endpoint.
        /// </summary>
        private AmazonS3Client GetClient() {
            BasicAWSCredentials creds = new BasicAWSCredentials(access_key, secret_key);

            AmazonS3Config config = new AmazonS3Config {
                RegionEndpoint = Amazon.RegionEndpoint.EUCentral1,
                ServiceURL = endpoint,
            };

            return new AmazonS3Client(creds, config);
        }

        /// <summary>
        /// Builds the instance on the first call and returns the same one on every later call.
        /// </summary>
        public static StorageService GetInstance() {
            if (instance == null) {
                instance = new StorageService();
            }

            return instance;
        }

        //To list Buckets
        public S3BucketsResult GetBuckets() {
            S3BucketsResult mResults = new S3BucketsResult();
            try {
                using (AmazonS3Client client = GetClient()) {
                    ListBucketsResponse response = client.ListBuckets();

                    // Only an exact 200 counts as success, and ErrorNumber then carries the actual
                    // status code, for example 403.
                    if (response.HttpStatusCode != HttpStatusCode.OK) {
                        mResults.Error = true;
                        mResults.ErrorNumber = (int)response.HttpStatusCode;
                        mResults.ErrorMessage = "Failed to load buckets";
                    }
                    else {
                        mResults.Buckets = response;
                    }
                }
            }
            catch (Exception ex) {
                // Every exception is reported the same way, as 500 with the method name in the
                // message. The exception details go only to the error log.
                mResults.Error = true;
                mResults.ErrorNumber = 500;
                mResults.ErrorMessage = "S3_INTERNAL_ERROR::GetBuckets";

                Utils.writeToErrorLog("S3StorageError " + ex.Message + Environment.NewLine + ex.StackTrace);
            }

            return mResults;
        }

        //To Create a Bucket  
        public S3CreateBucketResult CreateBucket(BucketOptions bucketOptions) {
            S3CreateBucketResult mResults = new S3CreateBucketResult();
            try {
                using (AmazonS3Client client = GetClient()) {
                    // An unrecognised Mode leaves CannedACL null. A null Mode throws inside
                    // GetACL, and the catch reports it as 500.
                    PutBucketRequest putBucketRequest = new PutBucketRequest {
                        BucketName = bucketOptions.Name,
                        CannedACL = BucketOptions.GetACL(bucketOptions.Mode)
                    };

                    PutBucketResponse response = client.PutBucket(putBucketRequest);

                    if (response.HttpStatusCode != HttpStatusCode.OK) {
                        mResults.Error = true;
                        mResults.ErrorNumber = (int)response.HttpStatusCode;
                        mResults.ErrorMessage = "Failed to create bucket";
                    }
                    else {
                        mResults.Bucket = response;
                    }
                }
            }
            catch (Exception ex) {
                mResults.Error = true;
                mResults.ErrorNumber = 500;
                mResults.ErrorMessage = "S3_INTERNAL_ERROR::CreateBucket";

                Utils.writeToErrorLog("S3StorageError " + ex.Message + Environment.NewLine + ex.StackTrace);
            }

            return mResults;
        }

        //To list the objects of a Bucket
        public S3ObjectsResult GetBucketObjects(string bucketName) {
            S3ObjectsResult mResults = new S3ObjectsResult();
            try {
                using (AmazonS3Client client = GetClient()) {
                    // This is a single request with no continuation token, so only the first page
                    // of keys comes back. IsTruncated on the response shows whether more keys
                    // exist.
                    ListObjectsV2Response response = client.ListObjectsV2(new ListObjectsV2Request {
                        BucketName = bucketName
                    });

                    if (response.HttpStatusCode != HttpStatusCode.OK) {
                        mResults.Error = true;
                        mResults.ErrorNumber = (int)response.HttpStatusCode;
                        mResults.ErrorMessage = "Failed to load bucket objects";
                    }
                    else {
                        mResults.Objects = response;
                    }
                }
            }
            catch (Exception ex) {
                mResults.Error = true;
                mResults.ErrorNumber = 500;
                mResults.ErrorMessage = "S3_INTERNAL_ERROR::GetBucketObjects";

                Utils.writeToErrorLog("S3StorageError " + ex.Message + Environment.NewLine + ex.StackTrace);
            }

            return mResults;
        }

        /// <summary>
        /// filePath becomes the object key and physicalFilePath is the local file that is sent. An
        /// empty filePath throws at filePath[0], and the outer catch reports that as 500.
        /// </summary>
        public S3UploadResult UploadObject(string bucketName, string filePath, string physicalFilePath, bool deleteLocalCopy) {
            S3UploadResult mResults = new S3UploadResult();
            try {
                // Strips one leading slash, so "/docs/a.pdf" becomes the key "docs/a.pdf"; "//a"
                // would keep its second slash.
                if (filePath[0].Equals('/')) {
                    filePath = filePath.Substring(1);
                }

                using (AmazonS3Client client = GetClient()) {
                    PutObjectResponse response = client.PutObject(new PutObjectRequest {
                        BucketName = bucketName,
                        FilePath = physicalFilePath,
                        Key = filePath
                    });

                    if (response.HttpStatusCode != HttpStatusCode.OK) {
                        mResults.Error = true;
                        mResults.ErrorNumber = (int)response.HttpStatusCode;
                        mResults.ErrorMessage = "Failed to upload bucket object";
                    }
                    else {
                        // The returned link stays valid for seven days, the longest a signed link
                        // allows, for callers that keep it as a download URL.
                        string url = client.GetPreSignedURL(new GetPreSignedUrlRequest {
                            BucketName = bucketName,
                            Key = filePath,
                            Expires = DateTime.Now.AddDays(7)
                        });

                        mResults.ETag = response.ETag;
                        mResults.URL = url;
                    }
                }

                // Both operands are plain bools, so & behaves like && here. The local file is
                // removed only after an upload returned 200.
                if (!mResults.Error & deleteLocalCopy) {
                    // A failed delete is swallowed, so it never turns a successful upload into an
                    // error result.
                    try {
                        File.Delete(physicalFilePath);
                    }
                    catch (Exception) {
                        
                    }
                }
            }
            catch (Exception ex) {
                mResults.Error = true;
                mResults.ErrorNumber = 500;
                mResults.ErrorMessage = "S3_INTERNAL_ERROR::UploadObject";

                Utils.writeToErrorLog("S3StorageError " + ex.Message + Environment.NewLine + ex.StackTrace);
            }

            return mResults;
        }

        /// <summary>
        /// Presigning is computed locally by the client, so a URL comes back even when no object
        /// exists under the key. The link expires one minute after it is created.
        /// </summary>
        public S3LinkResult GetLink(string bucketName, string filePath) {
            S3LinkResult mResults = new S3LinkResult();
            try {
                // Applies the same leading-slash rule as UploadObject, so both methods build the
                // same key for a given path.
                if (filePath[0].Equals('/')) {
                    filePath = filePath.Substring(1);
                }

                using (AmazonS3Client client = GetClient()) {
                    string url = client.GetPreSignedURL(new GetPreSignedUrlRequest {
                        BucketName = bucketName,
                        Key = filePath,
                        Expires = DateTime.Now.AddMinutes(1)
                    });

                    mResults.URL = url;
                }
            }
            catch (Exception ex) {
                mResults.Error = true;
                mResults.ErrorNumber = 500;
                mResults.ErrorMessage = "S3_INTERNAL_ERROR::GetLink";

                Utils.writeToErrorLog("S3StorageError " + ex.Message + Environment.NewLine + ex.StackTrace);
            }

            return mResults;
        }
    }
}

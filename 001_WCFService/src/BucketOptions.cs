/*
 * Holds a bucket's name and access mode, and maps the mode text to an S3 canned ACL when a bucket
 * is created. Matching ignores case, and any mode not listed yields null.
 */
using Amazon.S3;
using Google.Apis.Auth.OAuth2.Requests;
using System;
using System.Web;

namespace WCF.Service {
    public class BucketOptions {
        public string Name { get; set; } = "";
        public string Mode { get; set; } = "";

        /// <summary>
        /// "Public-Read" lowers to "public-read" and gives PublicRead. A null mode throws at
        /// ToLower.
        /// </summary>
        public static S3CannedACL GetACL(string mode) {
            S3CannedACL mACL = null;
            switch (mode.ToLower()) {
                case "private":
                    mACL = S3CannedACL.Private;
                    break;
                case "public-read":
                    mACL = S3CannedACL.PublicRead;
                    break;
                case "public-read-write":
                    mACL = S3CannedACL.PublicReadWrite;
                    break;
                case "authenticated-read":
                    mACL = S3CannedACL.AuthenticatedRead;
                    break;
            }

            return mACL;
        }
    }
}

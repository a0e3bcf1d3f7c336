/*
 * Loads every column of the SysParam table into a name-to-value map, cached in a lazily created
 * singleton, and exposes a few settings as getters with defaults. GetInstance retries the load
 * whenever the map is still null, so a failed database read is attempted again on the next call.
 * ReloadSystemParameters replaces the map only after a full successful read. ServerDate is added
 * to the map on each load.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.ServiceModel;

namespace WCF.Service {
    internal class SystemParameters {
        private static SystemParameters instance = null;
        private Dictionary<string, object> systemParameters;
        /// <summary>
        /// The host's machine name, passed to Utils.getConnection as the connection name.
        /// </summary>
        private static string CONN_MAIN = Environment.MachineName;

        public static SystemParameters GetInstance() {
            if (instance == null) {
                instance = new SystemParameters();
            }
            if (instance.systemParameters == null) {
                instance.ReloadSystemParameters();
            }

            return instance;
        }

        /// <summary>
        /// Returns the live map rather than a copy. It is null while no load has succeeded.
        /// </summary>
        public Dictionary<string, object> GetSystemParameters() {
            return systemParameters;
        }

        /// <summary>
        /// A SysParam column as text; defaultValue when the parameters are not loaded or the column
        /// is absent, NULL or empty.
        /// </summary>
        private string getParameter(string name, string defaultValue) {
            object value = null;
            if (systemParameters != null) {
                systemParameters.TryGetValue(name, out value);
            }
            return value == null || string.IsNullOrEmpty(value.ToString()) ? defaultValue : value.ToString();
        }

        /// <summary>The PushNotifications app (Firebase project) that pushes go through.</summary>
        public string getFirebaseEnv() {
            return getParameter("FirebaseEnv", "default");
        }

        // The addresses that copies of parents' messages go to, by the message's audience; null
        // when not set.
        public string getKeystageMessageEmail() {
            return getParameter("KeystageMessageEmail", null);
        }

        public string getParentMessageEmail() {
            return getParameter("ParentMessageEmail", null);
        }

        public string getSchoolMessageEmail() {
            return getParameter("SchoolMessageEmail", null);
        }

        public string getSectionMessageEmail() {
            return getParameter("SectionMessageEmail", null);
        }

        public string getClassMessageEmail() {
            return getParameter("ClassMessageEmail", null);
        }

        public string getStudentMessageEmail() {
            return getParameter("StudentMessageEmail", null);
        }

        public SystemParameters ReloadSystemParameters() {
            Dictionary<string, object> mParams = new Dictionary<string, object>();

            SqlConnection mConn = null;
            SqlCommand mCmd = null;
            SqlDataReader mDR = null;
            try {
                using (mConn = Utils.getConnection(CONN_MAIN)) {
                    mConn.Open();
                    mCmd = new SqlCommand("SELECT * FROM SysParam", mConn);
                    mDR = mCmd.ExecuteReader();
                    // Columns from every row go into one map, so with several rows the last row's
                    // values win. With no rows, the map holds only ServerDate.
                    while (mDR.Read()) {
                        for (int i = 0; i < mDR.FieldCount; i++) {
                            mParams[mDR.GetName(i)] = mDR.GetValue(i);
                        }
                    }

                    // Written after the table columns, so it overrides a SysParam column with the
                    // same name.
                    mParams["ServerDate"] = Utils.getAppDateTime("");

                    mDR.Close();
                    mConn.Close();
                }

                // Assigned only after the read completes, so a failed reload keeps the previous
                // map.
                systemParameters = mParams;
            }
            catch (Exception ex) {
                Utils.writeToErrorLog("SystemParameters Exception - " + ex.Message);
            } finally {
                Utils.disposeSQL(mConn, mCmd, mDR);
            }

            // Errors are logged and not thrown, so the returned instance does not show whether the
            // reload worked.
            return this;
        }
    }
}

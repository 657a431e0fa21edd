/*
 * Maps a product name to three database names and runs single-value queries. fetchData picks the
 * database by type ("base", "trac", anything else for audit), appends it as Initial Catalog to the
 * App.config connection string, and returns the first column of the first row as text, or "" when
 * there is no row or the query fails.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;

namespace Urbanpiper
{
    public class SQLModel
    {
        public string connectionString { get; set; }
        public string baseDbName { get; set; }
        public string TracDbName { get; set; }
        public string AudDbName { get; set; }
        public string productName { get; set; }
        public SQLModel(string productName)
        {
            this.productName = productName;
            // Any product name other than "RPOS7" or "RPOS6" falls through to the last set of
            // names.
            if (productName == "RPOS7")
            {
                this.baseDbName = "RPOS7";
                this.TracDbName = "RPOS7TracDB";
                this.AudDbName = "MedAudDBRPOS7";
            }
            else if (productName == "RPOS6")
            {
                this.baseDbName = "medishopdb";
                this.TracDbName = "RPOSTracDB";
                this.AudDbName = "rposauditdb";
            }
            else {
                this.baseDbName = "RayMedi";
                this.TracDbName = "DETRACDB";
                this.AudDbName = "MedAudDBDE";
            }

        }

        public string fetchData(string query, string type)
        {
            try
            {
                LogFile.Log("fetchData");
                string dbName = "";
                if (type == "base")
                {
                    dbName = this.baseDbName;
                }
                else if (type == "trac")
                {
                    dbName = this.TracDbName;
                }
                else
                {
                    dbName = this.AudDbName;
                }
                Configuration config = ConfigurationManager.OpenMappedMachineConfiguration(new ConfigurationFileMap(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\App.config"));
                // The configured string must end with ";" because the catalog is appended
                // directly, e.g. RPOS6 with "trac" ends in "Initial Catalog=RPOSTracDB;".
                connectionString = config.AppSettings.Settings["connectionString"].Value + "Initial Catalog=" + dbName + ";";
                using (SqlConnection conn = new SqlConnection(connectionString))
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    conn.Open();
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Returns on the first row, so only the first column of that row is
                            // ever read.
                            return dr[0].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and "" is returned, which callers cannot tell apart from an
                // empty result.
                LogFile.Log(ex.Message);
            }
            return "";
        }
    }

}

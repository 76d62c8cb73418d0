using System.Collections.Generic;
using System.Windows.Controls;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.EnterpriseManagement.Common;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
    #region Queryblereader
    /// <summary>
    /// Holds the query configuration that derived readers execute.
    /// </summary>
    public class QuerebleReader
    {
        /// <summary>
        /// Query Configuration
        /// </summary>
        protected ExternalQueryFieldConfiguration config;
        public QuerebleReader(ExternalQueryFieldConfiguration config)
        {
            this.config = config;
        }
    }

    public class SQLReader : QuerebleReader
    {
        public SQLReader(ExternalQueryFieldConfiguration config): base(config)
        {
        }
        /// <summary>
        /// This query test the connection and displays all columns of the query result
        /// </summary>
        /// <returns>List with all result columns</returns>
        public List<string> TestConnection()
        {
            List<string> resultColumns = new List<string>();
            using (SqlConnection conn = new SqlConnection(config.SQLConnectionString))
            {
                //opening connection
                conn.Open();

                //use reader
                using (SqlCommand cmd = new SqlCommand(config.SQLQuery, conn))
                {

                    //read the result colums
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        resultColumns = Enumerable.Range(0, rdr.FieldCount).Select(rdr.GetName).ToList();
                    }
                }
            }
            return resultColumns;
        }




    }
    #endregion
}

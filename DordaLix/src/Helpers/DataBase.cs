/*
 * Tests whether a SQL Server connection string works by opening and immediately closing a
 * connection; any failure returns false with the exception message in Err.
 */
using System;
using System.Data.SqlClient;


namespace DordaLix.Helpers
{
    public static class DataBase
    {
        public static bool CheckConnection(string ConnectionString,out string Err)
        {
            Err = "";
            SqlConnection myCon = new SqlConnection();
            myCon.ConnectionString = ConnectionString;
            try
            {
                myCon.Open();
                myCon.Close();
                return true;
            }
            catch (Exception ex)
            {
                Err = ex.Message;
                return false;
            }
        }
    }
}

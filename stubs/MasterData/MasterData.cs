/*
 * Stand-in for the enterprise service common library's master data access
 * (Enterprise.ServiceCommon.MasterData). The context collects added rows and SaveChanges inserts
 * them into PostgreSQL through Npgsql, in one transaction, with the row's values as parameters.
 * A database error comes out wrapped twice, as the library's callers expect. The table is made by
 * schema.sql beside this file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Enterprise.ServiceCommon.MasterData.Model;
using Npgsql;

namespace Enterprise.ServiceCommon.MasterData.Model
{
    public class MasterDataItemsTableForSpeechExecEnterprise
    {
        public string ID { get; set; }
        public string Label01 { get; set; }
        public string Label02 { get; set; }
        public string Label03 { get; set; }
        public string Label04 { get; set; }
        public string Label05 { get; set; }
        public string Label06 { get; set; }
        public string Label07 { get; set; }
        public string Label08 { get; set; }
        public string Label09 { get; set; }
        public int? Int01 { get; set; }
        public int? Int02 { get; set; }
        public int? Int03 { get; set; }
        public int? Int04 { get; set; }
        public int? Int05 { get; set; }
        public DateTime? Datetime01 { get; set; }
        public DateTime? Datetime02 { get; set; }
        public DateTime? Datetime03 { get; set; }
        public DateTime? Datetime04 { get; set; }
        public DateTime? Datetime05 { get; set; }
    }
}

namespace Enterprise.ServiceCommon.MasterData
{
    public class MasterDataConnectionManager
    {
        /// <param name="connectionStringName">The name of a connection string in the configuration.</param>
        public MasterDataContext CreateContext(string connectionStringName)
        {
            return new MasterDataContext(ConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString);
        }
    }

    public class MasterDataContext : IDisposable
    {
        private const string TableName = "MasterDataItemsTableForSpeechExecEnterprise";
        private readonly string _connectionString;

        public List<MasterDataItemsTableForSpeechExecEnterprise> MasterDataItemsTableForSpeechExecEnterprise { get; } = new List<MasterDataItemsTableForSpeechExecEnterprise>();

        public MasterDataContext(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>Inserts the added rows; returns how many were written.</summary>
        public int SaveChanges()
        {
            var columns = typeof(MasterDataItemsTableForSpeechExecEnterprise).GetProperties();
            string sql = $"INSERT INTO \"{TableName}\" ({string.Join(", ", columns.Select(c => "\"" + c.Name + "\""))}) " +
                         $"VALUES ({string.Join(", ", columns.Select(c => "@" + c.Name))})";
            try
            {
                using (var connection = new NpgsqlConnection(_connectionString))
                {
                    connection.Open();
                    using (var transaction = connection.BeginTransaction())
                    {
                        foreach (var row in MasterDataItemsTableForSpeechExecEnterprise)
                        {
                            using (var command = new NpgsqlCommand(sql, connection, transaction))
                            {
                                foreach (var column in columns)
                                {
                                    command.Parameters.AddWithValue(column.Name, column.GetValue(row) ?? DBNull.Value);
                                }
                                command.ExecuteNonQuery();
                            }
                        }
                        transaction.Commit();
                    }
                }
                int written = MasterDataItemsTableForSpeechExecEnterprise.Count;
                MasterDataItemsTableForSpeechExecEnterprise.Clear();
                return written;
            }
            catch (NpgsqlException ex)
            {
                throw new InvalidOperationException("An error occurred while updating the entries.",
                    new InvalidOperationException("An error occurred while saving the rows.", ex));
            }
        }

        public void Dispose()
        {
        }
    }
}

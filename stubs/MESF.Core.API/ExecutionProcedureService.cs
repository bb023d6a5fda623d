// Stand-in for the maker's MESF.Core.API package, which no registry serves. It holds only the
// members that LadleStatusXmlWriter calls, and runs the named stored procedure on MariaDB through
// MySqlConnector (see stubs/nsb.sql for the stand-in of the plant's MES database).
using System.Collections.Generic;
using System.Data;
using MESF.Core.API.Models;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace MESF.Core.API.Models
{
    public class ExecuteRequest
    {
        /// <summary>The stored procedure to run, such as NSB.GetLadleStatus.</summary>
        public string Method { get; set; } = string.Empty;
    }

    public class ExecuteResponse
    {
        /// <summary>The database's message when the call fails, else empty.</summary>
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>One table per result set, in order.</summary>
        public List<ExecuteTable> Tables { get; } = new();
    }

    public class ExecuteTable
    {
        /// <summary>Each row keyed by column name. A database NULL is null.</summary>
        public List<Dictionary<string, object?>> Rows { get; } = new();
    }
}

namespace MESF.Core.API.Services
{
    public class ExecutionProcedureService
    {
        private readonly string? _connectionString;

        public ExecutionProcedureService(IConfiguration configuration)
        {
            _connectionString = configuration.GetConnectionString("MES");
        }

        public ExecuteResponse ExecuteWithoutUser(ExecuteRequest request)
        {
            var response = new ExecuteResponse();
            try
            {
                using var connection = new MySqlConnection(_connectionString);
                connection.Open();
                using var command = new MySqlCommand(request.Method, connection) { CommandType = CommandType.StoredProcedure };
                using var reader = command.ExecuteReader();
                do
                {
                    var table = new ExecuteTable();
                    while (reader.Read())
                    {
                        var row = new Dictionary<string, object?>();
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        }
                        table.Rows.Add(row);
                    }
                    response.Tables.Add(table);
                } while (reader.NextResult());
            }
            catch (MySqlException ex)
            {
                response.ErrorMessage = ex.Message;
            }
            return response;
        }
    }
}

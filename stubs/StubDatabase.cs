// Part of the stand-ins: the one way the identity and vault stand-ins read and write their tables,
// over the service's own connection string, always with parameters.
using System;
using System.Collections.Generic;
using System.Data.Common;
using Melnotro.NetConfiguration.Classes;
using Npgsql;

namespace TasksService.Stubs
{
    internal static class StubDatabase
    {
        public static List<T> Query<T>(string sql, Func<DbDataReader, T> read, params (string Name, object Value)[] parameters)
        {
            var result = new List<T>();
            using (var connection = (NpgsqlConnection)AppsServerConfigWrapper.Instance.CreateConnection(true))
            using (var command = Command(connection, sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    result.Add(read(reader));
                }
            }

            return result;
        }

        public static int Execute(string sql, params (string Name, object Value)[] parameters)
        {
            using (var connection = (NpgsqlConnection)AppsServerConfigWrapper.Instance.CreateConnection(true))
            using (var command = Command(connection, sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        public static string Text(DbDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

        private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, (string Name, object Value)[] parameters)
        {
            var command = new NpgsqlCommand(sql, connection);
            foreach (var parameter in parameters)
            {
                command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
            }

            return command;
        }
    }
}

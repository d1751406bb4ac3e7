/*
 * Stores one payload per topic in a SQLite table, replacing any earlier one. Init must run first,
 * because Save and Load use the connection string it sets and the table it creates. Each call
 * opens and disposes its own connection, so no connection is shared between calls.
 */
using Microsoft.Data.Sqlite;

namespace UIFlow.Server.Database
{
    // Keeps the last payload of each MQTT topic.
    public static class DataContext
    {
        static string connectionString = "";

        public static void Init(string path)
        {
            connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
            using var connection = Open();
            var command = connection.CreateCommand();
            // IF NOT EXISTS lets Init run again on an existing file and keep the payloads already
            // saved.
            command.CommandText = "CREATE TABLE IF NOT EXISTS Messages (Topic TEXT PRIMARY KEY, Payload BLOB NOT NULL)";
            command.ExecuteNonQuery();
        }

        public static void Save(string topic, byte[] payload)
        {
            using var connection = Open();
            var command = connection.CreateCommand();
            // Topic is the primary key, so REPLACE overwrites the row of a repeated topic: saving
            // "21.5" and then "22" to room/temp leaves only "22".
            command.CommandText = "INSERT OR REPLACE INTO Messages (Topic, Payload) VALUES ($topic, $payload)";
            command.Parameters.AddWithValue("$topic", topic);
            command.Parameters.AddWithValue("$payload", payload);
            command.ExecuteNonQuery();
        }

        public static byte[]? Load(string topic)
        {
            using var connection = Open();
            var command = connection.CreateCommand();
            command.CommandText = "SELECT Payload FROM Messages WHERE Topic = $topic";
            command.Parameters.AddWithValue("$topic", topic);
            // ExecuteScalar gives null when no row matches, and the as cast keeps that null, which
            // the HTTP handler answers with 404.
            return command.ExecuteScalar() as byte[];
        }

        static SqliteConnection Open()
        {
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }
    }
}

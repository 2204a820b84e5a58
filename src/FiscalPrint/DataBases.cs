/*
 * Keeps one process-wide SQLite connection to documents.db in the application base directory and
 * appends request and response text pairs to its documents table. InitializeDatabase must run
 * before SaveDocument, which uses the connection field as it stands.
 */
using System;
using System.IO;
using Mono.Data.Sqlite;

namespace FiscalPrint.DataBases
{
    public class DatabaseManager
    {
        private static readonly DatabaseManager instance = new DatabaseManager();
        private SqliteConnection connection;

        public static DatabaseManager GetInstance()
        {
            return instance;
        }

        public void InitializeDatabase()
        {
            // Repeat calls keep the first connection, so only the first call opens the file and
            // creates the table.
            if (connection != null) return;

            SqliteConnection newConnection = new SqliteConnection("Data Source=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "documents.db"));
            newConnection.Open();
            using (SqliteCommand command = new SqliteCommand("CREATE TABLE IF NOT EXISTS documents(request TEXT, response TEXT)", newConnection))
            {
                command.ExecuteNonQuery();
            }
            // Assigned only after the table exists, so if Open or CREATE throws, the field stays
            // null and a later call tries again.
            connection = newConnection;
        }

        public void SaveDocument(string request, string response)
        {
            // Parameters carry the text, so quotes inside the JSON need no escaping.
            using (SqliteCommand command = new SqliteCommand("INSERT INTO documents(request, response) VALUES(@request, @response)", connection))
            {
                command.Parameters.AddWithValue("@request", request);
                command.Parameters.AddWithValue("@response", response);
                command.ExecuteNonQuery();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using Npgsql;

namespace Defis.Server
{
	/// <summary>
	/// The data context of the DEFIS database. Every command runs in the open transaction, if any.
	/// </summary>
	public class defis
	{
		private readonly NpgsqlConnection connection;
		private NpgsqlTransaction transaction;

		public defis(NpgsqlConnection connection)
		{
			this.connection = connection;
		}

		public void OpenConnection()
		{
			connection.Open();
		}

		/// <summary>
		/// The first column of each row, converted to T. The query runs when it is enumerated.
		/// </summary>
		public IEnumerable<T> ExecuteQuery<T>(string query)
		{
			Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			using (NpgsqlCommand command = new NpgsqlCommand(query, connection, transaction))
			using (NpgsqlDataReader reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					yield return reader.IsDBNull(0) ? default(T) : (T)Convert.ChangeType(reader.GetValue(0), type);
				}
			}
		}

		public int ExecuteCommand(string command)
		{
			using (NpgsqlCommand npgsqlCommand = new NpgsqlCommand(command, connection, transaction))
			{
				return npgsqlCommand.ExecuteNonQuery();
			}
		}

		public void BeginTransaction()
		{
			transaction = connection.BeginTransaction();
		}

		public void CommitTransaction()
		{
			NpgsqlTransaction committed = transaction;
			transaction = null;
			committed.Commit();
		}

		/// <summary>
		/// Does nothing when no transaction is open.
		/// </summary>
		public void RollbackTransaction()
		{
			if (transaction != null)
			{
				NpgsqlTransaction rolledBack = transaction;
				transaction = null;
				rolledBack.Rollback();
			}
		}

		/// <summary>
		/// Nothing is tracked, so nothing is pending.
		/// </summary>
		public void SubmitChanges()
		{
		}
	}
}

/*
 * Opens SQLite connections and makes Dapper read and write Guid and TimeSpan values as text. The
 * static constructor runs before any member of Db is first used, so code that goes through Open
 * gets the handlers in place before its first query.
 */
using System;
using System.Data;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Pulse.Data {
    /// <summary>Opens the SQLite databases for Dapper, which keeps Guids and TimeSpans in them as text.</summary>
    public static class Db {
        static Db() {
            foreach (var type in new[] { typeof(Guid), typeof(Guid?), typeof(TimeSpan), typeof(TimeSpan?) }) SqlMapper.RemoveTypeMap(type);
            SqlMapper.AddTypeHandler(new TextHandler<Guid>(Guid.Parse));
            SqlMapper.AddTypeHandler(new TextHandler<TimeSpan>(TimeSpan.Parse));
        }

        public static SqliteConnection Open(string connectionString = null) {
            var db = new SqliteConnection(connectionString ?? PulseConfiguration.Current.ConnectionString);
            db.Open();
            return db;
        }

        /// <summary>The last Guid in the address's path, as it is kept.</summary>
        internal static string IdIn(Uri url) { return url.Segments.Select(x => x.Trim('/').ToLowerInvariant()).LastOrDefault(x => Guid.TryParse(x, out _)); }

        class TextHandler<T> : SqlMapper.TypeHandler<T> {
            readonly Func<string, T> _parse;

            public TextHandler(Func<string, T> parse) { _parse = parse; }

            public override T Parse(object value) { return _parse((string)value); }

            /// <summary>
            /// Writes value.ToString(); for a Guid this is the lower-case hyphenated form, which is
            /// why IdIn lowercases before it compares.
            /// </summary>
            public override void SetValue(IDbDataParameter parameter, T value) { parameter.Value = value.ToString(); }
        }
    }
}

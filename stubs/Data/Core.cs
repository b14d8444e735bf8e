// Stand-in for the maker's Seagull.Data library (core enums): connection kinds and error codes.
namespace Seagull.Data.Core
{
    /// <summary>
    /// Kinds of database connection. Only MySQL (MariaDB) and Text can be opened here; the factory
    /// returns no interface for the others.
    /// </summary>
    public enum ConnectionType
    {
        ODBC,
        OLEDB,
        SQLServer,
        Access,
        MySQL,
        Text,
        SAPIDoc
    }

    public enum DatabaseErrorCode
    {
        None,
        /// <summary>The database or file could not be opened.</summary>
        ConnectionError,
        /// <summary>The query names a table or field the database lacks.</summary>
        MissingTableOrField,
        /// <summary>The database refused the query.</summary>
        QueryError,
        /// <summary>The connection kind has no interface here.</summary>
        UnsupportedConnectionType,
        /// <summary>The setup XML could not be read.</summary>
        InvalidSetup
    }
}

namespace Seagull.Data.ClientBase
{
}

namespace SyraNo
{
    using System;

    /// <summary>
    /// This enum is an indicator for Database Type.
    /// </summary>
    internal enum DatabaseTypes
    {
        /// <summary>
        /// Microsoft SQL Server
        /// </summary>
        MS_SQL = 0,
        /// <summary>
        /// Oracle
        /// </summary>
        ORACLE = 1
    };

	/// <summary>
	/// Values start at 1, so default(CrudTypes), which is 0, is not a defined member and can signal
	/// an unset value.
	/// </summary>
	public enum CrudTypes
	{
        /// <summary>
        /// Insert
        /// </summary>
        Insert = 1,
        /// <summary>
        /// Update
        /// </summary>
        Update = 2,
        /// <summary>
        /// Delete
        /// </summary>
        Delete = 3,
        /// <summary>
        /// Select
        /// </summary>
        Select = 4
    };

    /// <summary>
    /// This enum is an indicator for Type of Join.
    /// </summary>
    public enum JoinTypes
    {
        /// <summary>
        /// No Join 
        /// </summary>
        NotJoin = 0,

        /// <summary>
        /// Join with Lookup Tables
        /// </summary>
        JoinWithLookupTables,
        
        /// <summary>
        /// Join with Detail Tables
        /// </summary>
        JoinWithDetailTables, 
        
        /// <summary>
        /// Join Both Lookup and Detail Tables
        /// </summary>
        JoinAll,
        
        /// <summary>
        /// Left Outer Join with Lookup Table
        /// </summary>
        LeftJoinWithLookupTables,

        /// <summary>
        /// Left Outer Join with Detail Tables
        /// </summary>
        LeftJoinWithDetailTables,

        /// <summary>
        /// Left Outer Join Both Lookup and Detail Tables
        /// </summary>
        LeftJoinAll,

        /// <summary>
        /// Right Outer Join with Lookup Table
        /// </summary>
        RightJoinWithLookupTables,

        /// <summary>
        /// Right Outer Join with Detail Tables
        /// </summary>
        RightJoinWithDetailTables,

        /// <summary>
        /// Right Outer Join Both Lookup and Detail Tables
        /// </summary>
        RightJoinAll,
        
        /// <summary>
        /// Full Outer Join with Lookup Table
        /// </summary>
        FullJoinWithLookupTables,

        /// <summary>
        /// Full Outer Join with Detail Tables
        /// </summary>
        FullJoinWithDetailTables,

        /// <summary>
        /// Full Outer Join Both Lookup and Detail Tables
        /// </summary>
        FullJoinAll
    };

    /// <summary>
    /// Comparison Operators
    /// </summary>
    public enum DbComparisonOperators
    {
        /// <summary>
        /// Equal
        /// </summary>
        Equal = 0, 
        
        /// <summary>
        /// Not Equal
        /// </summary>
        NotEqual, 
        
        /// <summary>
        /// Greater
        /// </summary>
        Greater,

        /// <summary>
        /// Greater or Equal
        /// </summary>
        GreaterOrEqual,
        
        /// <summary>
        /// Smaller
        /// </summary>
        Smaller,

        /// <summary>
        /// Smaller or Equal
        /// </summary>
        SmallerOrEqual, 
        
        /// <summary>
        /// Like
        /// </summary>
        Like, 
        
        /// <summary>
        /// Not Like
        /// </summary>
        NotLike,

        /// <summary>
        /// Is Null
        /// </summary>
        IsNull,

        /// <summary>
        /// Is Not Null
        /// </summary>
        IsNotNull
    }

    /// <summary>
    /// Conjunction Operators
    /// </summary>
    public enum DbConjunctionOperators
    {
        /// <summary>
        /// AND
        /// </summary>
        AND = 0,

        /// <summary>
        /// OR
        /// </summary>
        OR
    }

    /// <summary>
    /// SQL Aggregate Functions
    /// </summary>
    public enum SqlAggregateFunctions
    {
        /// <summary>
        /// min
        /// </summary>
        MIN = 0,
        
        /// <summary>
        /// max
        /// </summary>
        MAX, 
        
        /// <summary>
        /// sum
        /// </summary>
        SUM,

        /// <summary>
        /// avg
        /// </summary>
        AVG,
        
        /// <summary>
        /// count
        /// </summary>
        COUNT
    }

    /// <summary>
    /// String representation of Join methods
    /// </summary>
    public struct JoinMethods
    {
        /// <summary>
        /// INNER JOIN
        /// </summary>
        public const string INNER_JOIN = "INNER JOIN";

        /// <summary>
        /// LEFT OUTER JOIN
        /// </summary>
        public const string LEFT_OUTER_JOIN = "LEFT OUTER JOIN";

        /// <summary>
        /// RIGHT OUTER JOIN
        /// </summary>
        public const string RIGHT_OUTER_JOIN = "RIGHT OUTER JOIN";

        /// <summary>
        /// FULL OUTER JOIN
        /// </summary>
        public const string FULL_OUTER_JOIN = "FULL OUTER JOIN";
    }
}

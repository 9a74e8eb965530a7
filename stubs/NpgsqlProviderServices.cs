// Stand-in for an Entity Framework 6 provider for PostgreSQL, which no registry serves: EF's own
// SQL Server generator writes the T-SQL, and the text is rewritten for PostgreSQL (see
// PostgreSqlText) and run through Npgsql. Registered in Web.config under the invariant name Npgsql.
using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Common.CommandTrees.ExpressionBuilder;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Infrastructure.DependencyResolution;
using System.Data.Entity.SqlServer;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;

namespace TasksService.Stubs
{
    public sealed class NpgsqlProviderServices : DbProviderServices
    {
        private const string ManifestToken = "2012";

        private NpgsqlProviderServices()
        {
            AddDependencyResolver(new ExecutionStrategyResolver<BufferingExecutionStrategy>("Npgsql", null, () => new BufferingExecutionStrategy()));
        }

        public static NpgsqlProviderServices Instance { get; } = new NpgsqlProviderServices();

        protected override string GetDbProviderManifestToken(DbConnection connection) => ManifestToken;

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken) =>
            SqlProviderServices.Instance.GetProviderManifest(ManifestToken);

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            if (commandTree is DbQueryCommandTree query)
            {
                commandTree = new DbQueryCommandTree(query.MetadataWorkspace, query.DataSpace,
                    query.Query.Accept(new BooleanComparisonRewriter()), false, query.UseDatabaseNullSemantics);
            }

            var sqlCommand = SqlProviderServices.Instance.CreateCommandDefinition(providerManifest, commandTree).CreateCommand();
            var command = new NpgsqlCommand(PostgreSqlText.Rewrite(sqlCommand.CommandText));
            foreach (DbParameter parameter in sqlCommand.Parameters)
            {
                command.Parameters.Add(new NpgsqlParameter
                {
                    ParameterName = parameter.ParameterName,
                    DbType = parameter.DbType == DbType.StringFixedLength || parameter.DbType == DbType.AnsiStringFixedLength ? DbType.String : parameter.DbType,
                    Direction = parameter.Direction,
                    Size = parameter.Size,
                    IsNullable = parameter.IsNullable,
                    Value = parameter.Value
                });
            }

            return CreateCommandDefinition(command);
        }

        /// <summary>
        /// PostgreSQL does not compare a boolean with 1: a comparison of a boolean with true or
        /// false becomes the value itself or NOT the value.
        /// </summary>
        private sealed class BooleanComparisonRewriter : DefaultExpressionVisitor
        {
            public override DbExpression Visit(DbComparisonExpression expression)
            {
                var result = base.Visit(expression);
                if (result is DbComparisonExpression comparison &&
                    (comparison.ExpressionKind == DbExpressionKind.Equals || comparison.ExpressionKind == DbExpressionKind.NotEquals))
                {
                    var value = comparison.Right;
                    var constant = comparison.Left as DbConstantExpression;
                    if (constant == null)
                    {
                        value = comparison.Left;
                        constant = comparison.Right as DbConstantExpression;
                    }

                    if (constant?.Value is bool flag && value.ResultType.EdmType is PrimitiveType type &&
                        type.PrimitiveTypeKind == PrimitiveTypeKind.Boolean)
                    {
                        return flag == (comparison.ExpressionKind == DbExpressionKind.Equals) ? value : value.Not();
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// A PostgreSQL connection has one open result at a time (SQL Server's MARS has several):
        /// a strategy that says it retries makes EF read each result to its end before the next
        /// command runs. It runs each operation once.
        /// </summary>
        private sealed class BufferingExecutionStrategy : IDbExecutionStrategy
        {
            public bool RetriesOnFailure => true;

            public void Execute(Action operation) => operation();

            public TResult Execute<TResult>(Func<TResult> operation) => operation();

            public Task ExecuteAsync(Func<Task> operation, CancellationToken cancellationToken) => operation();

            public Task<TResult> ExecuteAsync<TResult>(Func<Task<TResult>> operation, CancellationToken cancellationToken) => operation();
        }
    }
}

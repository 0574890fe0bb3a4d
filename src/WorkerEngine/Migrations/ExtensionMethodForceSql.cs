/*
 * Adds an IncludeProperties extension to EF Core's IndexBuilder. It forwards the property names to
 * the SQL Server provider's method of the same name and returns the builder, so migration code can
 * keep chaining calls.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Http;

namespace WorkerEngine.Migrations;

public static class ExtensionMethodForceSql
{
    public static Microsoft.EntityFrameworkCore.Metadata.Builders.IndexBuilder IncludeProperties(this Microsoft.EntityFrameworkCore.Metadata.Builders.IndexBuilder builder, params string[] propertyNames)
    {
        return Microsoft.EntityFrameworkCore.SqlServerIndexBuilderExtensions.IncludeProperties(builder, propertyNames);
    }
}

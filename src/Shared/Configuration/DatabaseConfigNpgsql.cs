/*
 * Returns null when every field of the block is empty, so an absent block means no database. Once
 * any field is set, Host, Username and Database name become required and exactly one of Password
 * or PasswordFile must be given. A PasswordFile is read at call time, and its trimmed content
 * becomes the password.
 */
using System;
using Npgsql;

namespace AlreLio.Shared.Configuration;

/// <summary>
/// Builds a Npgsql connection string from a parsed <see cref="DatabaseConfig"/>.
/// </summary>
public static class DatabaseConfigNpgsql
{
    /// <param name="d">Parsed <c>&lt;Database&gt;</c> block.</param>
    /// <param name="configDirectoryForRelativePaths">Used to resolve a relative <c>PasswordFile</c>.</param>
    public static string? Resolve(DatabaseConfig d, string? configDirectoryForRelativePaths)
    {
        if (!LooksConfigured(d))
        {
            return null;
        }

        var hasPassword = !string.IsNullOrEmpty(d.Password);
        var hasFile = !string.IsNullOrEmpty(d.PasswordFile);
        // This runs before the required-field check, so a block with both password settings fails
        // on this error first.
        if (hasPassword && hasFile)
        {
            throw new InvalidOperationException("<Database>: specify only one of Password or PasswordFile, not both.");
        }

        if (string.IsNullOrWhiteSpace(d.Host)
            || string.IsNullOrWhiteSpace(d.Username)
            || string.IsNullOrWhiteSpace(d.DatabaseName))
        {
            throw new InvalidOperationException(
                "<Database>: Host, Username, and Database (dbname) are all required when the block is used.");
        }

        // ReSharper disable once AssignNullToNotNullAttribute
        string? pwResolved = d.Password;
        if (hasFile && d.PasswordFile is not null)
        {
            var fileName = d.PasswordFile.Trim();
            // A relative file resolves against the config directory. With no directory, it is
            // combined with an empty string and so resolves against the current working directory.
            var p = Path.IsPathRooted(fileName)
                ? Path.GetFullPath(fileName)
                : Path.GetFullPath(Path.Combine(configDirectoryForRelativePaths ?? "", fileName));
            if (!File.Exists(p))
            {
                throw new InvalidOperationException("<Database> PasswordFile not found: " + p);
            }
            // Trim removes the trailing newline most password files end with. A file holding only
            // whitespace leads to the empty-password error below.
            pwResolved = File.ReadAllText(p).Trim();
        }
        if (!hasPassword && !hasFile)
        {
            throw new InvalidOperationException("<Database>: Password or PasswordFile is required when the block is configured.");
        }

        if (string.IsNullOrEmpty(pwResolved))
        {
            throw new InvalidOperationException("<Database>: password is empty. Set Password or a non-empty PasswordFile.");
        }

        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = d.Host!.Trim(),
            Username = d.Username!.Trim(),
            Database = d.DatabaseName!.Trim()
        };
        // ReSharper disable once AssignNullToNotNullAttribute
        if (pwResolved is not null)
        {
            builder.Password = pwResolved;
        }

        // A null, zero or negative port leaves the builder's default port in place.
        if (d.Port is > 0)
        {
            builder.Port = d.Port.Value;
        }

        return builder.ConnectionString;
    }

    private static bool LooksConfigured(DatabaseConfig d)
    {
        return !string.IsNullOrWhiteSpace(d.Host)
               || !string.IsNullOrWhiteSpace(d.Username)
               || !string.IsNullOrWhiteSpace(d.DatabaseName)
               || (d.Port is > 0)
               || !string.IsNullOrEmpty(d.Password)
               || !string.IsNullOrEmpty(d.PasswordFile);
    }
}

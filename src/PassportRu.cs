/*
 * Defines a passport record whose fields are all nullable and init-only, so any field can be left
 * unset. It also has a helper that resolves a path against the application's base directory.
 */
using Cyriren.AI.OCR.Text;
using Cyriren.AI.OCR.FixDocuments;
using System;

namespace Cyriren.AI.OCR
{
    public record PassportRu : FixDocument
    {
        public string? LastName { get; init; }
        public string? FirstName { get; init; }
        public string? MiddleName { get; init; }
        public DateOnly? BirthDate { get; init; }
        public string? Series { get; init; }
        public string? Number { get; init; }
        public DateOnly? IssueDate { get; init; }
        public string? Issuer { get; init; }
        public string? IssuerCode { get; init; }
        public Gender? Gender { get; init; }
        public string? RegistrationAddress { get; init; }
    }

    internal static class PathServices
    {
        public static string GetAbsolutePath(string path)
        {
            // Path.Combine returns the argument unchanged when it is already rooted, so only
            // relative paths are resolved against the base directory.
            return System.IO.Path.Combine(AppContext.BaseDirectory, path);
        }
    }
}

namespace Cyriren.AI.OCR;

internal static class TypeExtensions
{
    /// <summary>
    /// Opens the manifest resource at path (with '/' between folders) beside the type: its name is
    /// the type's namespace followed by the path with '/' turned into '.'.
    /// </summary>
    public static Stream GetResourceStream(this Type type, string path)
    {
        var name = type.Namespace + "." + path.Replace('/', '.');

        return type.Assembly.GetManifestResourceStream(name)
               ?? throw new FileNotFoundException($"Embedded resource '{name}' was not found in {type.Assembly.GetName().Name}.");
    }
}

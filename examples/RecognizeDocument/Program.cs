/*
 * Reads an image path and an optional --debug flag from the command line and builds the recognizer
 * with that flag. It prints how many documents it found, then for each one its type, the typed
 * fields when it is a PassportRu, and every name and value in its Properties.
 */
using Cyriren.AI.OCR;
using Cyriren.AI.OCR.FixDocuments;

// Recognizes the documents in one image file and prints each one:
//   dotnet run --project examples/RecognizeDocument -- stubs/samples/passport.png [--debug]
var path = args.FirstOrDefault(a => a != "--debug");

// The path is the first argument that is not --debug, so the flag may come before or after it;
// with no such argument the program exits with code 1.
if (path is null)
{
    Console.Error.WriteLine("usage: RecognizeDocument <image> [--debug]");
    return 1;
}

var recognizer = Engine.BuildFixDocumentsRecognizer(new FixDocumentsRecognizerConfig { Debug = args.Contains("--debug") });
var documents = recognizer.Recognize(Path.GetFullPath(path));

Console.WriteLine($"{documents.Count} document(s)");

foreach (var document in documents)
{
    Console.WriteLine($"type: {document.FixDocumentType}");

    if (document is PassportRu passport)
    {
        Console.WriteLine($"  last name:   {passport.LastName}");
        Console.WriteLine($"  first name:  {passport.FirstName}");
        Console.WriteLine($"  middle name: {passport.MiddleName}");
        Console.WriteLine($"  gender:      {passport.Gender}");
        Console.WriteLine($"  birth date:  {passport.BirthDate:dd.MM.yyyy}");
        Console.WriteLine($"  series:      {passport.Series}");
        Console.WriteLine($"  number:      {passport.Number}");
        Console.WriteLine($"  issue date:  {passport.IssueDate:dd.MM.yyyy}");
        Console.WriteLine($"  issuer:      {passport.Issuer}");
        Console.WriteLine($"  issuer code: {passport.IssuerCode}");
    }

    foreach (var (name, value) in document.Properties)
    {
        Console.WriteLine($"  {name} = {value}");
    }
}

return 0;

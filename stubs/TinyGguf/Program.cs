// A stand-in for real model weights, which cannot be downloaded here: makes a model folder.
// Usage: dotnet run --project stubs/TinyGguf -- <folder>
using BraroRa.Stubs.TinyGguf;

var (chat, embedding) = TinyGgufWriter.WriteModels(args.Length > 0 ? args[0] : "models");
Console.WriteLine(chat);
Console.WriteLine(embedding);

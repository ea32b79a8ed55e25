// A short example of the library as a caller uses it: dotnet run --project example -- [FOLDER]
using Eltador.FileSystem;
using Eltador.Integration.Extensions;
using Eltador.Integration.Reactivity;
using Eltador.Integration.Storage;

string folder = args.Length > 0 ? args[0] : Directory.CreateTempSubdirectory("eltador-example-").FullName;

// Store an object under a key, then read it back through a second storage over the same folder.
await using (var storage = new FileSystemObjectStorage(folder, new NativeFileSystemProvider()))
{
    await storage.SetAsync("greeting", new Greeting("hello", 3));
}
await using (var storage = new FileSystemObjectStorage(folder, new NativeFileSystemProvider()))
{
    Greeting greeting = await storage.GetAsync<Greeting>("greeting");
    Console.WriteLine($"storage: read back {greeting} from {Path.Combine(folder, "greeting.json")}");
}

// Split a progress reporter: the second half of the work reports into 0.5-1.0 of the whole.
IProgress<double> whole = Progress.CreateSource<double>(value => Console.WriteLine($"progress: whole at {value:P0}"));
IProgress<double> secondHalf = whole.CreateRange(0.5, 1.0);
secondHalf.Report(0.0);
secondHalf.Report(0.5);
secondHalf.Report(1.0);

// Watch a live value.
using (var temperature = new ObservableValue<int>(20))
{
    temperature.ForEach(value => Console.WriteLine($"observable: temperature is {value}"), onComplete: () => Console.WriteLine("observable: completed"), immediate: true);
    temperature.Update(21);
    temperature.Update(value => value + 2);
}

public record Greeting(string Text, int Times);

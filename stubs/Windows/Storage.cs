// Stand-in for the Windows runtime: Windows.Storage. The device's folder is $LOCALAPPDATA (else the
// user's local data folder): LocalState/, Pictures/Camera Roll/, and settings.txt, which holds the
// local settings and is written at every change so they last between runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        private StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; }
        public string Name => System.IO.Path.GetFileName(Path);
        public DateTimeOffset DateCreated => File.GetCreationTimeUtc(Path);

        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("The file was not found", path);
            return Task.FromResult(new StorageFile(path));
        }
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
            Directory.CreateDirectory(path);
        }

        public string Path { get; }

        public async Task<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            var files = new List<StorageFile>();
            foreach (var path in Directory.GetFiles(Path))
                files.Add(await StorageFile.GetFileFromPathAsync(path).ConfigureAwait(false));
            return files;
        }
    }

    public static class KnownFolders
    {
        public static StorageFolder CameraRoll => new StorageFolder(System.IO.Path.Combine(ApplicationData.DeviceFolder, "Pictures", "Camera Roll"));
    }

    public sealed class ApplicationData
    {
        private static readonly Lazy<ApplicationData> current = new Lazy<ApplicationData>(() => new ApplicationData());

        private ApplicationData()
        {
            LocalFolder = new StorageFolder(System.IO.Path.Combine(DeviceFolder, "LocalState"));
            LocalSettings = new ApplicationDataContainer(System.IO.Path.Combine(DeviceFolder, "settings.txt"));
        }

        public static ApplicationData Current => current.Value;

        public StorageFolder LocalFolder { get; }
        public ApplicationDataContainer LocalSettings { get; }

        internal static string DeviceFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("LOCALAPPDATA");
                return string.IsNullOrEmpty(folder) ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create) : folder;
            }
        }
    }

    public sealed class ApplicationDataContainer
    {
        internal ApplicationDataContainer(string file)
        {
            Values = new ApplicationDataContainerSettings(file);
        }

        public ApplicationDataContainerSettings Values { get; }
    }

    /// <summary>
    /// Primitive values by key; a missing key reads as null. Each change is written to the file, a
    /// line a value: key, type code and the value in the invariant culture.
    /// </summary>
    public sealed class ApplicationDataContainerSettings
    {
        private readonly string file;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal ApplicationDataContainerSettings(string file)
        {
            this.file = file;
            if (!File.Exists(file))
                return;
            foreach (var parts in File.ReadAllLines(file).Select(line => line.Split('\t', 3)).Where(parts => parts.Length == 3))
                values[parts[0]] = Convert.ChangeType(parts[2], Enum.Parse<TypeCode>(parts[1]), CultureInfo.InvariantCulture);
        }

        public object this[string key]
        {
            get
            {
                lock (values)
                    return values.TryGetValue(key, out var value) ? value : null;
            }
            // Windows accepts only its runtime data types as setting values; this stub makes no
            // such check, stores any object and rewrites the whole file on each set, with each
            // value's TypeCode.
            set
            {
                lock (values)
                {
                    if (value == null)
                        values.Remove(key);
                    else
                        values[key] = value;
                    File.WriteAllLines(file, values.Select(kv => $"{kv.Key}\t{Type.GetTypeCode(kv.Value.GetType())}\t{Convert.ToString(kv.Value, CultureInfo.InvariantCulture)}"));
                }
            }
        }
    }
}

// Stand-in for the phone platform's IsolatedStorageSettings: the application's settings, kept as
// JSON in a file of the application's isolated store, so a later run reads what Save wrote.
using System.Collections.Generic;
using System.Text.Json;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        const string FileName = "__ApplicationSettings";
        static readonly Lazy<IsolatedStorageSettings> application = new Lazy<IsolatedStorageSettings>(() => new IsolatedStorageSettings());
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static IsolatedStorageSettings ApplicationSettings
        {
            get { return application.Value; }
        }

        IsolatedStorageSettings()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            if (!store.FileExists(FileName))
                return;
            // Each value is kept with its type's name, so it reads back as the type it was saved as.
            using (Stream stream = store.OpenFile(FileName, FileMode.Open, FileAccess.Read))
                foreach (KeyValuePair<string, string[]> entry in JsonSerializer.Deserialize<Dictionary<string, string[]>>(stream))
                    values[entry.Key] = entry.Value[0] == null ? null : JsonSerializer.Deserialize(entry.Value[1], Type.GetType(entry.Value[0]));
        }

        public bool Contains(string key)
        {
            return values.ContainsKey(key);
        }

        public object this[string key]
        {
            get { return values[key]; }
            set { values[key] = value; }
        }

        public void Add(string key, object value)
        {
            values.Add(key, value);
        }

        public void Save()
        {
            var saved = new Dictionary<string, string[]>();
            foreach (KeyValuePair<string, object> entry in values)
                saved[entry.Key] = entry.Value == null ? new string[2]
                    : new[] { entry.Value.GetType().AssemblyQualifiedName, JsonSerializer.Serialize(entry.Value, entry.Value.GetType()) };
            using (Stream stream = IsolatedStorageFile.GetUserStoreForApplication().OpenFile(FileName, FileMode.Create))
                JsonSerializer.Serialize(stream, saved);
        }
    }
}

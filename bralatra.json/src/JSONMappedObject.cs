using System;
using System.IO;
using bralatra.json.mapping;

namespace bralatra.json
{
    /// <summary>
    /// Base for objects whose fields are filled from a JSON file and refilled when that file is
    /// changed or created.
    /// </summary>
    public abstract class JSONMappedObject
    {

        private FileSystemWatcher watcher;
        private string jsonFileName;
        /// <summary>
        /// Target of the mapping: this object itself, or the object passed to the two-argument
        /// constructor.
        /// </summary>
        private object target;




        public JSONMappedObject()
        {

        }


        public JSONMappedObject(string jsonFile)
        {
            jsonFileName = jsonFile;
            target = this;

            watcher = new FileSystemWatcher(Path.GetDirectoryName(Path.GetFullPath(jsonFile)));
            watcher.Filter = Path.GetFileName(jsonFile);

            watcher.Changed += (s, e) =>
            {
                remapJSON();
            };

            watcher.Created += (s, e) =>
            {
                remapJSON();
            };

            // Events start before the first load, so a change that lands during the initial read
            // still triggers a reload.
            watcher.EnableRaisingEvents = true;

            mapJSON();
        }

        public JSONMappedObject(string jsonFile, object o)
        {
            jsonFileName = jsonFile;
            target = o;

            watcher = new FileSystemWatcher(Path.GetDirectoryName(Path.GetFullPath(jsonFile)));
            watcher.Filter = Path.GetFileName(jsonFile);

            watcher.Changed += (s, e) =>
            {
                remapJSON();
            };

            watcher.Created += (s, e) =>
            {
                remapJSON();
            };

            watcher.EnableRaisingEvents = true;

            mapJSON();
        }


        /// <summary>
        /// For the watcher's events, raised on a thread where an exception ends the process: a file
        /// still being written or locked fails to open or parse, and the target keeps its values
        /// until a later event reads the whole file.
        /// </summary>
        private void remapJSON()
        {
            try
            {
                mapJSON();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A missing file or a top-level value that is not an object leaves the target unchanged.
        /// </summary>
        private void mapJSON()
        {
            if (File.Exists(jsonFileName))
            {
                if (JSONParser.ParseFile(jsonFileName) is JSONObject jsonObject)
                {
                    JSONMapper mapper = new JSONMapper();
                    mapper.Apply(jsonObject, target);
                }
            }
        }
    }
}

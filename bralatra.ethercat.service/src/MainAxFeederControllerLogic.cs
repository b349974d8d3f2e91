/*
 * Keeps parameters for the main-axis feeder logic in `mafcl.json`, a path relative to the current
 * working directory, and looks up two SDO values on slave 1. The constructor loads the parameters,
 * and `Save` writes them back. `Initialize` must succeed before the two SDO fields hold values.
 */
using System;
using System.IO;

using bralatra.ethercat.controller;
using bralatra.json;
using bralatra.json.mapping;


namespace bralatra.ethercat.service
{
    public class MainAxFeederControllerLogic
    {
        ECMaster ECMaster;

        SDOValue svRelais;
        SDOValue svEnable;


        public MyParameters Parameters { get; set; }



        public MainAxFeederControllerLogic(ECMaster ecMaster)
        {
            ECMaster = ecMaster;
            Parameters = new MyParameters();

            // If the file is missing, the default parameters are used. If it exists, its values
            // are applied over those defaults.
            if (File.Exists("mafcl.json"))
            {
                JSONValue json = JSONParser.ParseFile("mafcl.json");
                JSONMapper.DefaultMapper.Apply(json as JSONObject, Parameters);
            }
        }

        public void Save()
        {
            JSONValue json;
            // The file is written only when serialization succeeds; otherwise the existing file is
            // left unchanged.
            if (JSONMapper.DefaultMapper.Serialize(Parameters, out json))
            {
                using (var sw = new StreamWriter("mafcl.json"))
                {
                    sw.Write(json.ToString());
                    sw.Flush();
                }
            }
        }

        public void Initialize()
        {
            // Both subindexes of object 0x2022 on slave 1 are required. A missing one throws, so a
            // successful `Initialize` leaves both fields set.
            if (!ECMaster.GetSDOValue(1, 0x2022, 31, out svRelais))
                throw new Exception("could not retrieve needed SDOValues");

            if (!ECMaster.GetSDOValue(1, 0x2022, 32, out svEnable))
                throw new Exception("could not retrieve needed SDOValues");
        }

        public void ControllerLogic(Controller controller)
        {

        }



        public class MyParameters
        {

            public MyParameters( )
            {

            }
        }
    }
}

// Plays the uploader's part: writes a request into the settings file, makes one call on CConnect
// through IConnect and prints what came back.
//   dotnet run --project example -- CALL [NODE=value ...]
using System;
using System.IO;
using System.Xml;

namespace SolroNo
{
    public class Program
    {
        public static int Main(String[] args)
        {
            // Exit code 2 marks a usage error, here and for a bad node or an unknown call below; 0
            // marks a call that ran.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: CALL [NODE=value ...]; CALL is DoXML, GetDeviceType, DeviceIsConnected, GetFilesDiskSize, GetFileSize or FreeMemoryDevice");
                return 2;
            }

            // The path that CConnect reads the settings file from.
            String path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            path += "\\BELRINEX\\DRAMEVANMobileUploader\\solrono_prop.xml";

            // The shipped copy next to the executable is copied only when no settings file exists
            // yet, so nodes set on earlier runs carry over.
            if (!File.Exists(path))
                File.Copy(Path.Combine(AppContext.BaseDirectory, "solrono_prop.xml"), path);

            XmlDocument docXML = new XmlDocument();
            // With no resolver, Load fetches no external DTD or entity that the file might name.
            docXML.XmlResolver = null;
            docXML.Load(path);
            for (int i = 1; i < args.Length; i++)
            {
                int equals = args[i].IndexOf('=');
                // The pair splits at its first '=', so PATHTO=a=b sets PATHTO to a=b. Because
                // equals must be above 0, =x and a pair with no '=' are refused, as is a name that
                // isn't a child of the root.
                XmlNode node = equals > 0 ? docXML.SelectSingleNode("/solrono_prop/" + args[i].Substring(0, equals)) : null;
                if (node == null)
                {
                    Console.Error.WriteLine("not a node of the settings file: " + args[i]);
                    return 2;
                }
                node.InnerText = args[i].Substring(equals + 1);
            }
            // Saved before the call, because CConnect takes its arguments from the file, not from
            // this process.
            docXML.Save(path);

            IConnect connect = new CConnect();
            String result;
            switch (args[0])
            {
                case "DoXML": result = "" + connect.DoXML(); break;
                // Printed in hex, so a type of 26 shows as 0x1a.
                case "GetDeviceType": result = "0x" + connect.GetDeviceType().ToString("x"); break;
                case "DeviceIsConnected": result = "" + connect.DeviceIsConnected(); break;
                case "GetFilesDiskSize": result = "" + connect.GetFilesDiskSize(); break;
                case "GetFileSize": result = "" + connect.GetFileSize(); break;
                case "FreeMemoryDevice": connect.FreeMemoryDevice(); result = "done"; break;
                default:
                    Console.Error.WriteLine("unknown call: " + args[0]);
                    return 2;
            }

            Console.WriteLine(args[0] + ": " + result);
            Console.WriteLine("settings file: " + path);
            Console.WriteLine(File.ReadAllText(path));
            return 0;
        }
    }
}

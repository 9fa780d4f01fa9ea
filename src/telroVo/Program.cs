using System;
using System.IO;
using System.Xml.Serialization;

namespace telroVo
{
    /// <summary>
    /// telroVo.exe CONFIG INPUT - sestaví dotaz z INPUT podle konfigurace CONFIG, zabezpečí ho a odešle na telreTia server.
    /// </summary>
    class Program
    {
        internal static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Použití: telroVo.exe CONFIG INPUT");
                return 2;
            }
            Response resp;
            try
            {
                CommunicateConfiguration conf;
                using (StreamReader reader = new StreamReader(args[0]))
                {
                    conf = (CommunicateConfiguration)new XmlSerializer(typeof(CommunicateConfiguration)).Deserialize(reader);
                }
                conf.SrvInput = File.ReadAllText(args[1]);
                resp = new Comunicate()._Communicate(conf);
            }
            catch (InvalidOperationException ex) when (ex.InnerException is ResponseException)
            {
                // a configuration string that doesn't parse
                resp = new Response(ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                // a CONFIG or INPUT that can't be read
                resp = new Response("Chyba aplikace", "1", ex.Message);
            }
            Console.WriteLine("ExC: " + resp.ExC);
            Console.WriteLine("ExT: " + resp.ExT);
            Console.WriteLine("resp: " + resp.resp);
            return resp.ExC == "0" ? 0 : 1;
        }
    }
}

using System.Configuration;

namespace SMKCOM
{
    // Configuración del programa: los appSettings de su propio archivo de configuración.
    public class csCache
    {
        // Devuelve null cuando la clave no existe.
        public string selectElements(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }
    }
}

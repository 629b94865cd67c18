/*
 * Reads the Socrates and SFM FTP settings from the program's appSettings into public fields, once,
 * in the constructor. Nothing is read again after construction. Most values stay as the raw
 * setting text. Only the flag and the two chunk sizes are converted, so a bad value there makes
 * construction throw.
 */
using System;
using System.Configuration;

namespace SMKsocratesCOMDLL
{
    // Configuración de los servidores FTP de Socrates y SFM, leída de los appSettings del programa.
    public class socratesConfig
    {
        /// <summary>
        /// A missing "sentToSocrates" key gives false, because Convert.ToBoolean(null) returns
        /// false. Any text other than true or false, in any letter case, throws FormatException.
        /// </summary>
        public bool sentToSocrates;

        public string FTP_host;
        public string FTP_dir;
        public string FTP_user;
        public string FTP_pass;
        /// <summary>
        /// The passive, transfer-type, binary and keep-alive values are kept exactly as written,
        /// and nothing in this class parses or checks them.
        /// </summary>
        public string FTP_passive;
        public string FTP_TransferType;
        public string FTP_UseBinary;
        public string FTP_KeepAlive;
        /// <summary>
        /// This is read from the key spelled "FTP_chukSize". The test harness reads the same key to
        /// size its files.
        /// </summary>
        public int FTP_chukSize;

        public string sfmFTP_host;
        public string sfmFTP_dir;
        public string sfmFTP_user;
        public string sfmFTP_pass;
        public string sfmFTP_passive;
        public string sfmFTP_TransferType;
        public string sfmFTP_UseBinary;
        public string sfmFTP_KeepAlive;
        public int sfmFTP_chunkSize;

        public socratesConfig()
        {
            var settings = ConfigurationManager.AppSettings;

            sentToSocrates = Convert.ToBoolean(settings["sentToSocrates"]);

            FTP_host = settings["FTP_host"];
            FTP_dir = settings["FTP_dir"];
            FTP_user = settings["FTP_user"];
            FTP_pass = settings["FTP_pass"];
            FTP_passive = settings["FTP_passive"];
            FTP_TransferType = settings["FTP_TransferType"];
            FTP_UseBinary = settings["FTP_UseBinary"];
            FTP_KeepAlive = settings["FTP_KeepAlive"];
            // A missing key gives 0, since Convert.ToInt32(null) returns 0. Non-numeric text
            // throws FormatException.
            FTP_chukSize = Convert.ToInt32(settings["FTP_chukSize"]);

            sfmFTP_host = settings["sfmFTP_host"];
            sfmFTP_dir = settings["sfmFTP_dir"];
            sfmFTP_user = settings["sfmFTP_user"];
            sfmFTP_pass = settings["sfmFTP_pass"];
            sfmFTP_passive = settings["sfmFTP_passive"];
            sfmFTP_TransferType = settings["sfmFTP_TransferType"];
            sfmFTP_UseBinary = settings["sfmFTP_UseBinary"];
            sfmFTP_KeepAlive = settings["sfmFTP_KeepAlive"];
            sfmFTP_chunkSize = Convert.ToInt32(settings["sfmFTP_chunkSize"]);
        }
    }
}

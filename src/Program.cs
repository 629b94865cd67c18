/*
 * Runs a batch job that tidies local telemetry folders and uploads pending files by FTP, repeating
 * until a pass leaves nothing pending. Main reads its settings from the cache. On the first pass,
 * unless softwareType is "18", it prepares C:\Telemetry and fills it from .\Temp. Every pass then
 * prunes Temp, renames CloudServices logs and calls sendFiles once for each file kind. sendFiles
 * hands each matching file to sendFTPFile, which retries the upload and deletes the local file
 * once it is fully written. Both methods increment the static archivosPendientes counter, which
 * Main resets at the start of each pass, and each step Main calls logs its own exceptions.
 */
using SMKCOM;
using SMKsocratesCOMDLL;
using System;
using System.IO;
using System.Linq;
using Ionic.Zip;
using System.Net;
using System.Threading;
using System.Diagnostics;

//Script para ejecutar en un acceso directo y que se ejecute automaticamente al iniciar el sistema
namespace GalsaNor
{
    /// <summary>
    /// All state is static and shared by every step, and no method takes a lock on it.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Source tag passed as the first argument of every log call in this class.
        /// </summary>
        private static string logLoc = "GalsaNor.Batch";
        private static LOG log = new LOG();
        /// <summary>
        /// Shared step timer: every step resets and restarts it. The partitioned upload mode in
        /// sendFTPFile also resets it to measure speed, so after such an upload the total logged by
        /// sendFiles covers only the time since that last reset.
        /// </summary>
        private static Stopwatch stopW = new Stopwatch();
        /// <summary>
        /// Per-file timer for a single copy or upload, kept apart from stopW so the step total and
        /// the time for one file can be measured together.
        /// </summary>
        private static Stopwatch stopWS = new Stopwatch();
        /// <summary>
        /// Used only by sendLocalSessions, which connects it before sending sessions and closes it
        /// in a finally block.
        /// </summary>
        private static database database = new database();
        private static localDatabase db = new localDatabase();
        /// <summary>
        /// Loaded once in Main; its hwid is prefixed to renamed CloudServices logs and to crash zip
        /// names.
        /// </summary>
        private static WMI wmi = new WMI();
        /// <summary>
        /// Source of the softwareType and batchInterval settings, read as strings through
        /// selectElements.
        /// </summary>
        private static csCache cache = new csCache();
        /// <summary>
        /// Assigned in Main before the loop, and sendFTPFile and sendLocalSessions read from it, so
        /// both depend on Main having run first.
        /// </summary>
        private static socratesConfig config;

        /// <summary>
        /// Count of files still to send. sendFiles and sendFTPFile both increment it for the same
        /// failure, so one file can add more than one; Main only checks whether it is above zero.
        /// </summary>
        private static int archivosPendientes = 0;

        /// <summary>
        /// Runs the batch passes. softwareType is read once and fixed for the process, while
        /// batchInterval is re-read on every pass, so a changed interval takes effect from the next
        /// wait.
        /// </summary>
        static void Main(string[] args)
        {
            //recuperamos el campo softwareType de la configuración
            string softwareType = cache.selectElements("softwareType");

            //Instanciamos configuración 
            config = new socratesConfig();

            // Waits 3 seconds before loading WMI data and starting the first pass.
            Thread.Sleep(3000);

            // Loaded before the loop, ahead of every step that reads wmi.hwid.
            wmi.Load();

            log.Info(logLoc, "Comenzando proceso de batch [" + softwareType+ "]");

            //intervalo inicial de subida de logs de servicios
            int batchInterval = 120000;
            // 1 marks the first pass; it becomes 2 before the first wait, so the shared-folder
            // steps run at most once per process.
            int start = 1;
            while (true)
            {
                try
                {
                    // A null or non-numeric value makes the parse throw, and the catch falls back
                    // to 120000 ms; for example, "30000" gives a 30 second wait, logged as 30
                    // segundos.
                    batchInterval = Int32.Parse(cache.selectElements("batchInterval"));
                }
                catch (Exception)
                {
                    batchInterval = 120000;
                }
                

                //0.- Reset counter
                archivosPendientes = 0;

                if (start == 1)
                {
                    // With softwareType "18" none of the C:\Telemetry steps run. Old files are
                    // pruned before copyFileSharedFolder runs, because that method skips any file
                    // already present at the destination.
                    if (softwareType != "18")
                    {

                        generateSharedFolder();

                        cleanSharedFolder();

                        cleanSharedFolderPDF();

                        copyFileSharedFolder();
                    }
                }

                // Runs on every pass, before any send, so a file left in Temp for more than 7 days
                // is deleted rather than sent.
                cleanTempFolder();
                if (softwareType != "18")
                {
                    //2.- Enviamos archivos a guardar en la carpeta sharedFolder
                    sendFiles("Telemetry", "smkt");
                    // The Telemetry (.smkt) and Replay (.smkrz) uploads go to the Socrates
                    // destination and are skipped entirely for softwareType "18".
                    sendFiles("Replay", "smkrz");
                    //Se eliminan pq ya no se generan
                    clearSMKRFiles();
                    //3.- Consolidamos los logs de Cloud Services y eliminamos los smkr y csv residuales
                }
                // Renaming runs before the CloudServices send, because that sendFiles call acts on
                // the .csLog names this step produces.
                consolidateCloudServicesLogs();
                //4.- Barremos el directorio CloudServices, y eliminamos cualquier archivo residual
                clearCloudServicesLogsLauncher();

                //5.- Enviamos archivos al servidor
                sendFiles("CloudServices", "csLog");
                // The CrashFiles and JALTALORLog calls read .\Temp, like the Telemetry and Replay
                // ones; only the CloudServices call reads a different folder.
                sendFiles("CrashFiles", "zip");
                sendFiles("JALTALORLog", "smklog");


                // Only locked files and failed uploads raise the counter. Files skipped as offline
                // sessions or deleted never keep the loop alive.
                if (archivosPendientes > 0)
                {
                    log.Info(logLoc, "El proceso se ejecutará de nuevo en " + (batchInterval / 1000).ToString() + " segundos");
                    start = 2; // ya no copiamos los datos a sharedFolder
                    // The wait happens only when something is pending, and the next pass re-reads
                    // batchInterval before anything else.
                    Thread.Sleep(batchInterval);
                }
                else
                {
                    log.Info(logLoc, "No hay archivos pendientes de enviar, finalizando proceso...");
                    // The process exits after the first pass that leaves nothing pending; it does
                    // not wait for new files to appear.
                    break;
                }

            }



            log.Info(logLoc, "Terminado proceso de batch");
        }

        /// <summary>
        /// Sends local sessions using config between connectDatabase and closeDatabase. Any
        /// exception is logged and not rethrown, so callers never see a failure, and config must
        /// already be assigned by Main.
        /// </summary>
        public static void sendLocalSessions()
        {
            log.Info(logLoc, "Proceso de envío de sesiones locales iniciado");
            stopW.Reset();
            stopW.Start();
            try
            {
                database.connectDatabase();

                db.sendSessionsLocal(config);
                // The Socrates send happens only when the config flag is set. The database is
                // closed even when a send throws.
                if (config.sentToSocrates)
                {
                    db.sendSessionsLocalSocrates(config);
                }
            }
            catch (Exception ex)
            {
                log.Error(logLoc, "Error al enviar las sesiones locales: " + ex.Message);
            }
            finally
            {
                database.closeDatabase();
            }

            stopW.Stop();
            log.Info(logLoc, "Proceso de envío de sesiones locales terminado. Tiempo: " + stopW.Elapsed.ToString());
        }

        /// <summary>
        /// Asks a new WMI instance for its "sharedFolder" element and only logs the returned text;
        /// nothing else in this class reads that result.
        /// </summary>
        public static void generateSharedFolder()
        {
            log.Info(logLoc, "Proceso de generación de carpeta compartida iniciado");
            stopW.Reset();
            stopW.Start();
            try
            {

                WMI auxWMI = new WMI();

                String outPut = auxWMI.getHardwareElement("sharedFolder");
                
                log.Info(logLoc, "Resultado generación carpeta compartida: "+ outPut);

            }
            catch (Exception ex)
            {
                   
                log.Error(logLoc, "Error al generar la carpeta compartida: " + ex.Message);
            }

            stopW.Stop();
            log.Info(logLoc, "Proceso de generación de carpeta compartida finalizado. Tiempo: " + stopW.Elapsed.ToString());

        }


        /// <summary>
        /// Deletes files in the top level of C:\Telemetry whose last write is more than 7 days
        /// before now. Subfolders are not searched, which is why the PDF folder has its own pass,
        /// and a missing folder makes GetFiles throw so the whole step only logs the error.
        /// </summary>
        public static void cleanSharedFolder()
        {
            log.Info(logLoc, "Proceso de limpieza de la carpeta compartida iniciado");
            stopW.Reset();
            stopW.Start();
            try
            {
                String[] dirFiles;
                String dir = @"C:\Telemetry";
                dirFiles = System.IO.Directory.GetFiles(dir);
                foreach (var item in dirFiles)
                {
                    log.Info(logLoc, "Procesamos el archivo: " + item + " [" + File.GetLastWriteTime(item) + "] [" + DateTime.Now.AddDays(-7) + "]");

                    // The cutoff is recomputed for each file and the test is strict. If now is day
                    // 10 at noon, the cutoff is day 3 at noon, so a file last written on day 3 at
                    // 11:00 is deleted and one written at 13:00 is kept.
                    if (File.GetLastWriteTime(item) < DateTime.Now.AddDays(-7))
                    {
                        File.Delete(item);
                        log.Info(logLoc, "Fichero " + item + " eliminado por tener mas de 7 días de antigüedad.");
                    }
                    else
                    {
                        log.Info(logLoc, "Fichero " + item + " conservado por tener menos de 7 días de antigüedad.");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(logLoc, "Error al limpiar la carpeta compartida: " + ex.Message);
            }
            
            stopW.Stop();
            log.Info(logLoc, "Proceso de limpieza de la carpeta compartida terminado. Tiempo: " + stopW.Elapsed.ToString());
        }

        /// <summary>
        /// Applies the same 7-day rule as cleanSharedFolder to C:\Telemetry\InformesPDF, which that
        /// method does not reach. Only its start message differs from cleanSharedFolder's, so its
        /// error and end lines look identical in the log.
        /// </summary>
        public static void cleanSharedFolderPDF()
        {
            log.Info(logLoc, "Proceso de limpieza de la carpeta compartida de PDF iniciado");
            stopW.Reset();
            stopW.Start();
            try
            {
                String[] dirFiles;
                String dir = @"C:\Telemetry\InformesPDF";
                dirFiles = System.IO.Directory.GetFiles(dir);
                foreach (var item in dirFiles)
                {
                    log.Info(logLoc, "Procesamos el archivo: " + item + " [" + File.GetLastWriteTime(item) + "] [" + DateTime.Now.AddDays(-7) + "]");

                    if (File.GetLastWriteTime(item) < DateTime.Now.AddDays(-7))
                    {
                        File.Delete(item);
                        log.Info(logLoc, "Fichero " + item + " eliminado por tener mas de 7 días de antigüedad.");
                    }
                    else
                    {
                        log.Info(logLoc, "Fichero " + item + " conservado por tener menos de 7 días de antigüedad.");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(logLoc, "Error al limpiar la carpeta compartida: " + ex.Message);
            }

            stopW.Stop();
            log.Info(logLoc, "Proceso de limpieza de la carpeta compartida terminado. Tiempo: " + stopW.Elapsed.ToString());
        }

        /// <summary>
        /// Applies the 7-day rule to .\Temp, which is resolved against the process's current
        /// directory. It reuses the shared-folder wording for its error and end messages.
        /// </summary>
        public static void cleanTempFolder()
        {
            log.Info(logLoc, "Proceso de limpieza de la carpeta Temp iniciado");
            stopW.Reset();
            stopW.Start();
            try
            {
                String[] dirFiles;
                String dir = @".\Temp";
                dirFiles = System.IO.Directory.GetFiles(dir);
                foreach (var item in dirFiles)
                {
                    log.Info(logLoc, "Procesamos el archivo: " + item + " [" + File.GetLastWriteTime(item) + "] [" + DateTime.Now.AddDays(-7) + "]");

                    if (File.GetLastWriteTime(item) < DateTime.Now.AddDays(-7))
                    {
                        File.Delete(item);
                        log.Info(logLoc, "Fichero " + item + " eliminado por tener mas de 7 días de antigüedad.");
                    }
                    else
                    {
                        log.Info(logLoc, "Fichero " + item + " conservado por tener menos de 7 días de antigüedad.");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(logLoc, "Error al limpiar la carpeta compartida: " + ex.Message);
            }

            stopW.Stop();
            log.Info(logLoc, "Proceso de limpieza de la carpeta compartida terminado. Tiempo: " + stopW.Elapsed.ToString());
        }

        /// <summary>
        /// Copies Replay (.smkrz) and Telemetry (.smkt) files from .\Temp into C:\Telemetry, giving
        /// .smkt copies a .csv extension. A copy is made only when the target name is free, so a
        /// source that changed after its first copy is not copied again. Locked files are skipped,
        /// and because Main calls this only on the first pass, they are not retried while the
        /// process runs.
        /// </summary>
        public static void copyFileSharedFolder()
        {
            log.Info(logLoc, "Proceso de copia de archivos a la carpeta compartida iniciado");
            stopW.Reset();
            stopW.Start();
            try
            {
                String[] dirFiles;
                String dir = @".\Temp";
                String dirShared = @"C:\Telemetry";
                // Only the top level of Temp is scanned.
                dirFiles = System.IO.Directory.GetFiles(dir);
                foreach (var item in dirFiles)
                {
                    FileInfo file = new FileInfo(item);
                    String fileName = file.Name;
                    String extension = file.Extension;
                    Boolean copyFile = false;


                    log.Info(logLoc, "Procesamos el archivo: " + item);

                    // The extension test is exact and case-sensitive, so ".SMKT" is not copied.
                    if (extension == ".smkrz" || extension == ".smkt") {
                        copyFile = true;
                    }

                    // Runs for every file, including ones already rejected by extension; for a
                    // locked file it only logs the skip.
                    if (IsFileLocked(file))
                    {
                        copyFile = false;
                        log.Info(logLoc, "El archivo está en uso, se omite la copia hasta más adelante");
                    }


                    if (copyFile)
                    {
                        string path = Path.Combine(dirShared, fileName);
                        if (extension == ".smkt")
                        {
                            // For example, .\Temp\abc.smkt becomes C:\Telemetry\abc.csv, while
                            // abc.smkrz keeps its name.
                            path = Path.ChangeExtension(path, ".csv");
                        }


                        // File.Copy without overwrite throws on an existing target and would end
                        // the step through the catch. Checking first lets the remaining files
                        // still be processed.
                        if (!File.Exists(path))
                        {
                            stopWS.Reset();
                            stopWS.Start();
                            File.Copy(item, path);
                            stopWS.Stop();
                            log.Info(logLoc, "El Archivo " + path + " se ha copiado correctamente. Tiempo: " + stopWS.Elapsed.ToString());

                        }
                        else
                        {
                            log.Info(logLoc, "El Archivo " + fileName + " ya existe en el directorio de destino, no es necesario copiarlo.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(logLoc, "Error al copiar archivos a la carpeta compartida: " + ex.Message);
            }

            stopW.Stop();
            log.Info(logLoc, "Proceso de copia de archivos a la carpeta compartida terminado. Tiempo: " + stopW.Elapsed.ToString());

        }


        /// <summary>
        /// Deletes every file in ..\Data\CloudServices whose second dot-separated part of the full
        /// path is "log". This path is resolved from the parent of the current directory.
        /// </summary>
        public static void clearCloudServicesLogsLauncher()
        {
            log.Info(logLoc, "Proceso de limpieza de logs de CloudServices iniciado");
            stopW.Reset();
            stopW.Start();
            try
            {
                String[] dirFiles;
                String dir = @"..\Data\CloudServices";
                String type = "log";

                // A missing folder throws here, and the catch logs it and skips the step.
                dirFiles = System.IO.Directory.GetFiles(dir);
                foreach (var item in dirFiles)
                {
                    // Splitting on "." with empty entries removed turns
                    // "..\Data\CloudServices\svc.log" into ["\Data\CloudServices\svc", "log"], so
                    // index 1 is the extension. For "a.b.log" it is "b". A name with no dot
                    // throws, which ends the loop through the catch.
                    string[] fileType = item.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    string itemType = fileType[1];
                    if (type == itemType)
                    {
                        if (type == "log")
                        {
                            log.Info(logLoc, "Eliminando fichero: " + item);
                            File.Delete(item);
                        }
                    }
                    else if (type == "csv" || type == "smkr")
                    {
                        log.Info(logLoc, "Eliminando fichero: " + item);
                        File.Delete(item);
                    }

                }
            }
            catch (Exception ex)
            {
                log.Error(logLoc, "Error al procesar el archivo: " + ex.Message);
            }
            stopW.Stop();
            log.Info(logLoc, "Proceso de limpieza de logs de CloudServices terminado. Tiempo: " + stopW.Elapsed.ToString());
        }


        /// <summary>
        /// Deletes .smkr and .csv files from .\Temp, judged by the second dot-separated part of the
        /// path, and keeps .vrc files and everything else.
        /// </summary>
        public static void clearSMKRFiles()
        {
            log.Info(logLoc, "Proceso de limpieza de archivos SMKR iniciado");
            stopW.Reset();
            stopW.Start();
            try
            {
                String[] dirFiles;
                String dir = @".\Temp";
                String type = "smkr";

                dirFiles = System.IO.Directory.GetFiles(dir);
                foreach (var item in dirFiles)
                {
                    // ".\Temp\x.smkr" yields ["\Temp\x", "smkr"]. A dotted base name shifts the
                    // index, so "x.v1.smkr" yields "v1" and the file is kept.
                    string[] fileType = item.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    string itemType = fileType[1];

                    //los vrc no se eliminan
                    if (itemType != "vrc")
                    {
                        // type is fixed to "smkr", so this branch deletes .smkr files and the
                        // branch below deletes .csv files.
                        if (type == itemType)
                        {
                            if (itemType == "smkr")
                            {

                                log.Info(logLoc, "Eliminando fichero: " + item);
                                File.Delete(item);
                            }
                        }
                        else if (itemType == "csv" || itemType == "smkr")
                        {
                            log.Info(logLoc, "Eliminando fichero: " + item);
                            File.Delete(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(logLoc, "Error al procesar el archivo: " + ex.Message);
            }
            stopW.Stop();
            log.Info(logLoc, "Proceso de limpieza de archivos SMKR terminado. Tiempo: " + stopW.Elapsed.ToString());
        }


        /// <summary>
        /// Renames each .log in .\Data\CloudServices that has not been written for over an hour to
        /// &lt;hwid&gt;_&lt;name&gt;.csLog in the same folder. A log written within the last hour
        /// keeps its name until a later pass.
        /// </summary>
        public static void consolidateCloudServicesLogs()
        {

            log.Info(logLoc, "Proceso de consolidación de logs de CloudServices iniciado");
            stopW.Reset();
            stopW.Start();
            try
            {
                String[] dirFiles;
                String dir = @".\Data\CloudServices";
                String type = "log";

                // A missing .\Data\CloudServices folder throws here, and the step only logs the
                // error.
                dirFiles = System.IO.Directory.GetFiles(dir);
                foreach (var item in dirFiles)
                {
                    string[] fileType = item.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    // This splits on the "CloudServices" segment followed by the platform's
                    // directory separator, as Directory.GetFiles returns it. dirType[0] is the
                    // parent path, and the renamed file goes back into the same folder with the
                    // hwid prefix.
                    string[] dirType = item.Split(new[] { "CloudServices" + Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                    // For ".\Data\CloudServices\svc.log", dirType is [".\Data\", "svc.log"] and
                    // originalName[0] is "svc".
                    string[] originalName = dirType[1].Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);

                    string itemType = fileType[1];
                    if (type == itemType)
                    {
                        if (type == "log")
                        {
                           
                            //Actualizacion 3.0, no se moverán a Telemetry
                            if (System.IO.File.GetLastWriteTime(item) < System.DateTime.Now.AddHours(-1))
                            {

                                // With hwid H1, svc.log becomes H1_svc.csLog in the same
                                // CloudServices folder.
                                string nombre = dirType[0] + "\\CloudServices\\" + wmi.hwid + "_" + originalName[0] + ".csLog";
                            
                                
                                // File.Move throws if the target already exists. The catch then
                                // ends the whole step, and later logs in the folder stay unrenamed
                                // until the next pass.
                                System.IO.File.Move(item, nombre);

                                log.InfoBatch(logLoc, "Renombrado archivo a : " + nombre);

                            }
                        }
                    }
                    else if (type == "csv" || type == "smkr")
                    {
                        log.Info(logLoc, "Eliminando fichero: " + item);
                        File.Delete(item);
                    }

                }
            }
            catch (Exception ex)
            {
                log.Error(logLoc, "Error al procesar el archivo: " + ex.Message);
            }
            stopW.Stop();
            log.Info(logLoc, "Proceso de consolidación de logs de CloudServices terminado. Tiempo: " + stopW.Elapsed.ToString());
        }


        /// <summary>
        /// Handles one kind of file per call. It picks the folder (.\Data\CloudServices for
        /// CloudServices, .\Temp otherwise) and the destination, then walks that folder. Files
        /// whose second dot-separated part is csLog, zip or jaltalorLog are deleted without upload.
        /// Files matching the requested extension are uploaded unless they are offline sessions or
        /// locked.
        /// </summary>
        public static void sendFiles(String fileType, String extension)
        {
            log.Info(logLoc, "Proceso de envio de archivos de " + fileType + " iniciado");
            stopW.Reset();
            stopW.Start();
            try
            {
                // Empty arguments throw into this method's own catch, so the error is logged twice
                // and nothing is processed.
                if (fileType == "" || extension == "") {
                    log.Error(logLoc, "Parámetros vacíos");
                    throw new Exception("Parámetros vacíos");
                }

                int error;
                 String[] dirFiles;
                 String dir = @".\Temp";

                if (fileType == "CloudServices")
                {
                    dir = @".\Data\CloudServices";
                }
                else
                {
                    dir = @".\Temp";

                }

                string destination;
                // Only the string "Socrates" selects the Socrates FTP settings in sendFTPFile;
                // "SFM", chosen here for smklog, zip and csLog, uses the sfmFTP settings.
                if (extension == "smklog")
                {
                    destination = "SFM";
                }
                else if (extension == "zip")
                {
                    destination = "SFM";
                }else if (extension == "csLog")
                {
                    destination = "SFM";
                }
                else
                {
                    destination = "Socrates";
                }

                
                // Only the top level of the folder is listed, so files in subfolders are neither
                // sent nor deleted.
                dirFiles = System.IO.Directory.GetFiles(dir);
                FileInfo file;
                foreach (var item in dirFiles)
                {
                     file = new FileInfo(item);
                    // ".\Temp\a.smkt" splits into ["\Temp\a", "smkt"], and index 1 is compared
                    // with the requested extension. The comparison is case-sensitive, so "a.SMKT"
                    // does not match "smkt".
                    string[] fileExt = item.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);

                    string itemExtension = fileExt[1];
                    Boolean enviarArchivo = true;

                    // This deletion is checked before the match against the requested extension,
                    // so it also applies during the call for that extension. A .csLog file reached
                    // by the CloudServices call, or a .zip in Temp, is removed here.
                    if (itemExtension == "csLog" || itemExtension == "zip" || itemExtension== "jaltalorLog")
                    {
                        log.Info(logLoc, "No procede enviar al servidor, eliminado fichero: " + item);
                        File.Delete(item);

                    }
                    else
                    {
                        if (extension == itemExtension)
                        {
                            // The hyphen test runs on the whole lowercased path, so a hyphen
                            // anywhere in the folder or file name marks the file as an offline
                            // session. For example, "abc-1.smkt" is skipped and is not counted as
                            // pending.
                            if ((extension == "smkt" || extension == "smkrz") && item.ToLower().Contains("-"))
                            {
                                enviarArchivo = false;
                                log.Info(logLoc, "Fichero " + item + " de una sesión offline, se omite el envío del archivo");
                            }

                            if (enviarArchivo)
                            {
                                // A locked file counts as pending, so Main makes another pass
                                // after batchInterval.
                                if (IsFileLocked(file))
                                {
                                    log.Info(logLoc, "Fichero " + item + " actualmente en uso, se omite el envío hasta otra ejecución");
                                    archivosPendientes++;
                                }
                                else
                                {
                                    log.Info(logLoc, "Enviando fichero: " + item);

                                    stopWS.Reset();
                                    stopWS.Start();

                                    // On success sendFTPFile also deletes the file. After failures
                                    // it may delete it if it is over 10 days old, so the file may
                                    // be gone when this call returns.
                                    error = sendFTPFile(item, destination);
                                    stopWS.Stop();

                                    // sendFTPFile returns only 0 or 3. A 3 counts the file as
                                    // pending, and the file stays in its folder for a later pass
                                    // unless it was removed for age.
                                    if (error == 3)
                                    {
                                        log.Info(logLoc, "Error al enviar el fichero: " + item + " --> " + error.ToString() + " - Tiempo: " + stopWS.Elapsed.ToString());
                                        archivosPendientes++;
                                    }
                                    else
                                    {
                                        log.Info(logLoc, "Fichero " + item + " enviado correctamente a " + destination + ". Tiempo: " + stopWS.Elapsed.ToString());
                                    }
                                }
                            }


                        }
                        else if (extension == "csv" || extension == "smkr")
                        {
                            log.Info(logLoc, "Eliminando fichero: " + item);
                            File.Delete(item);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Any exception ends the walk for this call, so files after the failing one wait
                // for the next pass.
                log.Error(logLoc, "Error al procesar el archivo: " + ex.Message);
            }
            stopW.Stop();
            log.Info(logLoc, "Proceso de envio de archivos de "+ fileType + " terminado. Tiempo: " + stopW.Elapsed.ToString());
        }

        /// <summary>
        /// Uploads one file to the FTP server chosen by destination and deletes the local file
        /// after a complete upload. The whole file is read into memory and written with no
        /// timeouts. Returns 0 when the full buffer was written, and 3 when attempts ran out or
        /// setup failed, for example on a missing file or an unparsable boolean setting.
        /// </summary>
        public static int sendFTPFile(string filePath, string destination = "Socrates")
        {
            int resultado = 0;
            Boolean retry = true;
            // actualRetry starts at 1 and each failure adds one; the loop stops once it reaches
            // maxRetry, so with 5 there are at most 4 attempts.
            int actualRetry = 1;
            int maxRetry = 5;
            try
            {
                if (filePath == "" || filePath == "")
                {
                    throw new Exception("Parámetros vacíos");
                }

                string FTPHost = "";
                string FTPDirectory = "";
                string FTPUser = "";
                string FTPPassword = "";
                string FTPpassive = "";
                string FTPTransferType = "";
                string UseBinary = "";
                string KeepAlive = "";
                // 2048 is only a starting value; both settings sets overwrite it.
                int chunkSize = 2048;

                // Any value other than exactly "Socrates" selects the sfmFTP settings; both sets
                // supply the same nine values.
                if (destination != "Socrates") {
                    FTPDirectory = config.sfmFTP_dir;
                    FTPHost = config.sfmFTP_host;
                    FTPUser = config.sfmFTP_user;
                    FTPPassword = config.sfmFTP_pass;
                    FTPpassive = config.sfmFTP_passive;
                    FTPTransferType = config.sfmFTP_TransferType;
                    UseBinary = config.sfmFTP_UseBinary;
                    KeepAlive = config.sfmFTP_KeepAlive;
                    chunkSize = config.sfmFTP_chunkSize;
                }
                else
                {
                    FTPDirectory = config.FTP_dir;
                    FTPHost = config.FTP_host;
                    FTPUser = config.FTP_user;
                    FTPPassword = config.FTP_pass;
                    FTPpassive = config.FTP_passive;
                    FTPTransferType = config.FTP_TransferType;
                    UseBinary = config.FTP_UseBinary;
                    KeepAlive = config.FTP_KeepAlive;
                    chunkSize = config.FTP_chukSize;
                }

                FileInfo fileInf = new FileInfo(filePath);

                // Whole kilobytes, for the log only: a 3000-byte file shows as 2.
                string filesize = (fileInf.Length / 1024).ToString();
                string fileName = fileInf.Name;

                int sentSize = 0;

                log.Info(logLoc, "Direccion FTP: " + FTPHost);
                log.Info(logLoc, "Ruta FTP: " + FTPDirectory);
                log.Info(logLoc, "Usuario FTP: " + FTPUser);
                // bool.Parse accepts only "True" or "False", in any letter case. Any other setting
                // throws here, before the first attempt, and lands in the outer catch with result
                // 3.
                log.Info(logLoc, "Passive FTP: " + bool.Parse(FTPpassive).ToString());
                log.Info(logLoc, "Transfer Type: " + FTPTransferType);
                log.Info(logLoc, "Use Binary: " + bool.Parse(UseBinary).ToString());
                log.Info(logLoc, "Keep Alive: " + bool.Parse(KeepAlive).ToString());
                log.Info(logLoc, "Chunk Size: " + chunkSize.ToString());


                while (retry)
                {
                    // Reset for each attempt, because the success test compares sentSize with the
                    // buffer length.
                    sentSize = 0;
                    FileStream fs = null;
                    try
                    {
                        log.Info(logLoc, "[" + actualRetry.ToString() + "/" + maxRetry.ToString() + "] Enviando archivo " + fileName + " a " + FTPHost + " con un tamaño de " + filesize + " (kb)");
                        // Opened for each attempt and closed either after the writes or in the
                        // catch below.
                        fs = System.IO.File.OpenRead(filePath);

                        // Host, directory and file name are joined as they are, so the host and
                        // directory settings must carry their own separators.
                        FtpWebRequest request = (FtpWebRequest)WebRequest.Create(FTPHost + FTPDirectory + fileName);
                        request.Method = WebRequestMethods.Ftp.UploadFile;

                        request.Credentials = new NetworkCredential(FTPUser, FTPPassword);
                        request.UsePassive = bool.Parse(FTPpassive);
                        request.UseBinary = bool.Parse(UseBinary);
                        request.KeepAlive = bool.Parse(KeepAlive);
                        // -1 means no timeout for both the request and stream reads or writes, so
                        // a stalled server blocks this thread with no limit.
                        request.Timeout = -1;
                        request.ReadWriteTimeout = -1;
                        // Copy the contents of the file to the request stream.
                        
                        request.ContentLength = fs.Length;

                        // The whole file is buffered in memory; ContentLength above and the
                        // success check below both use this length.
                        byte[] buffer = new byte[fs.Length];
                        fs.Read(buffer, 0, buffer.Length);

                        //Aqui se envia el archivo
                        using (Stream reqst = request.GetRequestStream())
                        {
                            // CS is the size of the first write: the chunk size, or the whole
                            // buffer when the buffer is smaller.
                            int CS = (buffer.Length > chunkSize) ? chunkSize : buffer.Length;
                            log.Info(logLoc, "Comenzamos el envío");

                            int byteWrote = 0;
                            // Mode "0" writes the buffer in one call and "1" writes it in chunks.
                            // Any other value writes nothing, so sentSize stays 0 and only an
                            // empty file counts as sent.
                            switch (FTPTransferType) {
                                case "0":
                                    // El envío en modo particionado puede generar errores al envíar sobre  localhost
                                    try
                                    {
                                        log.Info(logLoc, "Enviando en modo direct");
                                        log.Info(logLoc, "Enviando....");
                                        reqst.Write(buffer, 0, buffer.Length);
                                        sentSize = buffer.Length;

                                    }
                                    catch (Exception exDirect)
                                    {
                                        log.Error(logLoc, "Error al enviar archivo en modo direct: " + exDirect.Message);
                                        // A caught write error raises actualRetry here and again
                                        // in the incomplete branch below. This path therefore uses
                                        // two counts per attempt: 1 to 3 on the first attempt, 3
                                        // to 5 on the second, and then it stops.
                                        actualRetry++;
                                        archivosPendientes++;
                                    }
                                    break;
                                case "1":
                                    try
                                    {
                                        log.Info(logLoc, "Enviando en modo particionado");

                                        // Ajuste para mostrar la velocidad al ir envíando
                                        stopW.Reset();
                                        stopW.Start();
                                        // Writes until sentSize reaches buffer.Length; an empty
                                        // file never enters the loop and counts as fully sent.
                                        while (sentSize < buffer.Length)
                                        {

                                            reqst.Write(buffer, sentSize, CS);

                                            sentSize += CS;
                                            //calculamos el tamaño total enviado por si se interrumpe el envío
                                            byteWrote += CS;
                                            // CS shrinks to the remainder for the last write. For
                                            // a 5000-byte file with chunkSize 2048, the writes are
                                            // 2048, 2048 and 904 bytes, leaving sentSize at
                                            // exactly 5000.
                                            CS = (buffer.Length - sentSize < CS) ? buffer.Length - sentSize : CS;

                                            // Mostrar la velocidad cada 1 segundo
                                            if (stopW.Elapsed.TotalSeconds > 1)
                                            {
                                                // Integer division drops partial kilobytes before
                                                // dividing by the elapsed seconds: 3000 bytes in 1.5
                                                // s logs as 1.33 Kb/seg.
                                                double speed = (byteWrote / 1024) / stopW.Elapsed.TotalSeconds;
                                                log.Info(logLoc, "Enviando " + fileName + ": " + (sentSize / 1024) + "/" + (buffer.Length / 1024) + " (" + speed.ToString("0.00") + " Kb/seg)");
                                                byteWrote = 0;
                                                stopW.Reset();
                                                stopW.Start();
                                            }


                                        }
                                    }
                                    catch (Exception exDashed)
                                    {
                                        log.Error(logLoc, "Error al enviar archivo en modo dashed: " + exDashed.Message);
                                        actualRetry++;
                                        archivosPendientes++;
                                    }

                                    break;
                            
                            }
                            

                            reqst.Flush();
                            reqst.Close();
                            // fs is closed here, so the file is no longer held by this method when
                            // the delete below runs.
                            fs.Close();




                                // A write exception caught inside the switch leaves sentSize short
                                // of the buffer length, so control reaches this branch instead of
                                // the outer catch. The attempt is then counted as pending, and the
                                // retry limit is checked here as well.
                                if (sentSize == buffer.Length)
                                {
                                    log.Info(logLoc, "Archivo enviado correctamente al servidor " + FTPHost);

                                    // Clearing retry ends the loop with result 0, and the local
                                    // file is then deleted, so a file that was sent is never sent
                                    // again.
                                    retry = false;
                                    //eliminamos el fichero
                                    if (File.Exists(filePath))
                                    {
                                        //si el archivo no se cerró bien antes de eliminarlo nos da error, por lo que ponemos una espera de 3 segundos a que se cierre
                                        Thread.Sleep(3000);
                                        log.Info(logLoc, "Eliminando fichero: " + filePath);
                                        File.Delete(filePath);
                                    }

                                }
                                else
                                {
                                    // Until the retry limit, the while loop immediately makes
                                    // another attempt without waiting the 5 seconds used by the
                                    // outer catch.
                                    log.Info(logLoc, "El archivo no se ha enviado completamente [" + (sentSize / 1024) + "/" + (buffer.Length / 1024) + "] Se volverá a intentar enviar más tarde");
                                    actualRetry++;
                                    archivosPendientes++;
                                    if (actualRetry >= maxRetry)
                                    {
                                        retry = false;
                                        resultado = 3;
                                    }
                                }

                            
                        }






                        log.Info(logLoc, "Envio finalizado");
          
                    }
                    catch (Exception ex)
                    {
                        // Covers failures outside the write switch, such as opening the file,
                        // creating the request or GetRequestStream; fs is closed before the wait.
                        log.Info(logLoc, "Error al procesar el envio [0]: " + ex.Message + ex.StackTrace);
                        if (fs != null)
                            fs.Close();
                        actualRetry++;
                        if (actualRetry < maxRetry)
                        {
                            log.Info(logLoc, "Se volverá a intentar enviar el archivo en 5 segundos... ");
                            // Only this path waits before retrying. Failures 1 to 3 each wait 5
                            // seconds, and the fourth failure ends the loop.
                            Thread.Sleep(5000);
                        }
                        else
                        {
                            retry = false;
                            archivosPendientes++;

                            //el fichero lo eliminamos al cabo de 10 días
                            if (File.GetLastWriteTime(filePath) < DateTime.Now.AddDays(-10))
                            {
                                File.Delete(filePath);
                                log.Info(logLoc, "Fichero " + filePath + " eliminado por tener mas de 10 días de antigüedad.");
                            }
                            else
                            {
                                log.Info(logLoc, "El Fichero " + filePath + " fue creado: " + File.GetLastWriteTime(filePath).ToString());
                            }

                            resultado = 3;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Reached for setup failures before the retry loop, such as a missing file or an
                // unparsable boolean setting. The same 10-day rule applies and the result is 3.
                log.Info(logLoc, "Error al procesar el envio [1]: " + ex.Message);
                //el fichero lo eliminamos al cabo de 10 días
                if (File.GetLastWriteTime(filePath) < DateTime.Now.AddDays(-10))
                {
                    File.Delete(filePath);
                    log.Info(logLoc, "Fichero " + filePath + " eliminado por tener mas de 10 días de antigüedad.");
                }
                else
                {
                    log.Info(logLoc, "El Fichero " + filePath + " fue creado: " + File.GetLastWriteTime(filePath).ToString());
                }
                resultado = 3;
            }

            // 0 unless a failure path set 3.
            return resultado;
        }

        public static void sendCrashFolderZips()
        {

        }

        /// <summary>
        /// Looks through every folder under the current directory, at any depth, for names shaped
        /// like NNNN-x-y. Each match is zipped under a &lt;hwid&gt;_ name, the zip is copied into
        /// Temp, and then the local zip and the source folder are deleted.
        /// </summary>
        public static void checkCrashFolder()
        {

                // Every subfolder at any depth is listed once, before any folder is deleted.
                string[] directories = Directory.GetDirectories(Directory.GetCurrentDirectory(), "*", SearchOption.AllDirectories);

                string[] directory;

                //Nombre del archivo zip
                string zipName;

                // Relative to the current directory, the same Temp folder that sendFiles reads as
                // .\Temp.
                string logsDir = "Temp\\";


                int year;
                // A folder qualifies when the text before its first hyphen is a four-digit number
                // and at least two more hyphen parts follow, which the zip name takes.
                foreach (String dir in directories) {
                    // Splitting on backslashes leaves the folder's own name as the last element.
                    directory = dir.Split('\\');

                    int i = directory.Length - 1;

                    string[] folderName = directory[i].Split('-');


                    // TryParse accepts a leading sign, so a folder named "+123-a-b" qualifies,
                    // because "+123" is four characters and parses.
                    Boolean isYear = Int32.TryParse(folderName[0], out year);



                    // & evaluates all three tests; none has side effects, so the result equals
                    // that of &&.
                    if (folderName[0].Length == 4 & isYear & folderName.Length > 2) {
                        log.Info(logLoc, "Folder crash detectado! --> " + dir);

                        // For a folder named 1234-ab-cd-ef, the zip is <hwid>_1234abcd.zip. Parts
                        // after the third are left out, so folders that differ only there get the
                        // same zip name.
                        zipName = wmi.hwid + "_" + folderName[0] + folderName[1] + folderName[2] + ".zip";

                        try {
                            //Creamos el archivo zip en el directorio actual

                            using (ZipFile zip = new ZipFile(zipName, Console.Out))
                            {
                                zip.AddDirectory(dir);
                                zip.Save();
                            }

                            //copiamos el zip al Temp
                            try
                            {
                                // File.Copy does not overwrite, so if Temp already holds a zip of
                                // that name the copy throws, and both the local zip and the crash
                                // folder are kept.
                                File.Copy(zipName, logsDir + "\\" + zipName);
                                //Eliminamos los archivos generados
                                File.Delete(zipName);

                                // The folder is removed only after the copy and the local zip
                                // delete succeed, so a failure leaves the crash folder in place.
                                DeleteDirectory(dir);
                            }
                            catch (Exception ex)
                            {
                                log.Error(logLoc, "Error al borrar los archivos generados: " + ex.Message);
                            }
                        }
                        catch(Exception ex)
                        {
                            log.Error(logLoc, "Error al crear el archivo zip: " + ex.Message);
                        }
                        
                    }
                }
             
        } // end CheckCrashFolder

        /// <summary>
        /// Deletes a folder tree depth-first. Files at each level are set to Normal attributes so
        /// read-only ones can be deleted, subfolders are emptied recursively, and the empty folder
        /// is then removed.
        /// </summary>
        public static void DeleteDirectory(string target_dir)
        {
            string[] files = Directory.GetFiles(target_dir);
            string[] dirs = Directory.GetDirectories(target_dir);

            foreach (string file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            // The non-recursive delete succeeds only because the loops above have already emptied
            // the folder.
            Directory.Delete(target_dir, false);
        }

        /// <summary>
        /// Reports whether the file can be opened for reading with no sharing. Any other open
        /// handle, from this process or another, makes the open fail with an IOException, and the
        /// method returns true. Other exceptions, such as UnauthorizedAccessException, are not
        /// caught and reach the caller's catch.
        /// </summary>
        protected static bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }
    }
}

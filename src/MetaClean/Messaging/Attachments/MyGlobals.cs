/*
 * Shared helpers for the agent: an appended log file with size rotation guarded by a single lock,
 * lower-case extension tables, and the DLP notification path. getEmailsDLP reads the notification
 * recipients from an activation.key file beside the install folder. enviarEmailDLP builds an HTML
 * message for those recipients and sends it through the shared HttpClient as a GET request,
 * blocking until the reply arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;

namespace MetaClean.Messaging.Attachments
{
    public static class MyGlobals
    {
        /// <summary>
        /// When false, WriteLog drops calls left at the default isDebugMessage = true; calls that
        /// pass false are always written.
        /// </summary>
        public static bool debugOn = true;

        /// <summary>
        /// Located under the local application data folder of the account the process runs as.
        /// </summary>
        private static readonly string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MetaCleanForExchange.log");
        /// <summary>
        /// Serialises writes and the rotation check among threads of this process.
        /// </summary>
        private static Object fileLock = new object(); //not volatile here
        /// <summary>
        /// One instance serves all requests, with a 20-second timeout applied to each.
        /// </summary>
        public static HttpClient clienteHTTP = new HttpClient() { Timeout = TimeSpan.FromSeconds(20) }; //Permite reutilizar el HttpClient, asi reutiliza la conexion http, y solo la genera la primera vez

        #region File Extens
        /// <summary>
        /// Every entry in these tables is lower-case with a leading dot.
        /// </summary>
        public static readonly string[] pdfExtension = { ".pdf" };

        public static readonly string[] microsoftExtension = { ".doc", ".dot", ".docx", ".docm", ".dotx", ".dotm", ".xls", ".xlt", ".xlsx", ".xlsm", ".xltx", ".xltm", ".xlsb", ".ppt", ".pot", ".pptx", ".pptm", ".potx", ".potm", ".ppsx", ".ppsm", ".vsd", ".rtf" };

        public static readonly string[] openOfficeExtension = { ".odt", ".ods", ".odp" };

        //Extensiones compatibles con exiftools
        public static readonly string[] exifToolSupportFormat = { ".avi", ".divx", ".djvu", ".djv", ".fla", ".flv", ".la", ".ofr", ".pac", ".swf", ".wav", ".wv", ".wma", ".wmv", ".3g2", ".3gp2", ".3gp", ".3gpp", ".dvb", ".f4a", ".f4b", ".f4p", ".f4v", ".m4a", ".m4b", ".m4p", ".m4v", ".mov", ".qt", ".mp3", ".mp4", ".mqv", ".qtif", ".qti", ".qif", ".dcp", ".exv", ".gif", ".hdp", ".wdp", ".jxr", ".jp2", ".icc", ".icm", ".jpf", ".j2k", ".jpm", ".jpx", ".jpeg", ".jpg", ".jpe", ".mie", ".mos", ".mpo", ".png", ".jng", ".mng", ".psd", ".psb", ".thm", ".tiff", ".tif", ".vrd", ".ai", ".ait", ".eps", ".epsf", ".ps", ".arw", ".cr2", ".crw", ".dng", ".fff", ".ciff", ".cs1", ".erf", ".iiq", ".mef", ".mrw", ".nef", ".nrw", ".orf", ".pef", ".raf", ".raw", ".rw2", ".rwl", ".sr2", ".srw", ".x3f", ".exif", ".ind", ".indd", ".indt", ".xmp", ".3fr", ".asf", ".btf", ".dcr", ".eip", ".fpx", ".inx", ".j2c", ".jpc", ".k25", ".kdc", ".miff", ".mif", ".pict", ".pct", ".psp", ".pspimage", ".riff", ".rif", ".rwz", ".srf", ".webp", ".xcf" };

        public static readonly string[] zipExtension = { ".zip", ".7z" };
        #endregion

        public static void WriteLog(string Comment, bool isDebugMessage = true)
        {
            // Debug messages stop here when debugOn is off; everything else is timestamped and
            // appended under the lock.
            if (isDebugMessage && !debugOn) return;

            lock (fileLock)
            {
                // The catch below swallows IOException, such as a locked file, so a failed write
                // does not abort the caller; other exceptions still propagate.
                try
                {
                    if (!File.Exists(logFile)) File.CreateText(logFile).Close();
                    using (StreamWriter sw = File.AppendText(logFile))
                    {
                        sw.Write(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " :::: " + Comment + Environment.NewLine);
                        sw.Flush();
                    }

                    FileInfo fileInfoLog = new FileInfo(logFile);

                    // 52428800 bytes is 50 × 1024 × 1024. Once a write pushes the file past this
                    // size, it is renamed to the _old name, replacing any earlier one. At most two
                    // files exist, and the next write starts a new log.
                    if (fileInfoLog.Length > 52428800) // 50MB
                    {
                        // e.g. ...\MetaCleanForExchange.log becomes
                        // ...\MetaCleanForExchange_old.log.
                        string nombreFicheroOld = fileInfoLog.FullName.Replace(".log", "_old.log");
                        if (File.Exists(nombreFicheroOld)) File.Delete(nombreFicheroOld);
                        File.Move(logFile, nombreFicheroOld);
                    }
                }
                catch (IOException) { }
            }
        }

        //este hace la llamada http para enviar el correo y espera su respuesta, asi un fallo queda en el log (se lanza en un Task.Run)
        public static void enviarEmailDLP(string destinatarios, string from, string asunto, string mensaje, List<String> ficherosDLP)
        {
            // The body is a greeting, the given text, a list of removed file names, a sign-off
            // ending with the from value, and a bilingual disclaimer table. The method blocks
            // until the response arrives. Any failure, including the 20-second timeout or a
            // non-success status, is logged and not rethrown.
            try
            {
                // The heading is singular for exactly one file and plural for any other count.
                string exefiles = ficherosDLP.Count == 1 ? "<br><br>Fichero eliminado del email:<ul>" : "<br><br>Ficheros eliminados del email:<ul>";
                foreach (var exefile in ficherosDLP) { exefiles += "<li>" + exefile + "</li>";  }
                exefiles += "</ul>Un saludo.<br><br>Equipo de soporte www.bradelix.com<br>" + from;

                string legalReader = "<br><table width='650' style='width:650pt; background:white'><tbody><tr style=''><td colspan='2' style='border:none; border-top:solid #D2D2D2 1.0pt; padding:5.25pt .75pt .75pt .75pt'><p style='margin:0cm; font-size:11pt; font-family:Calibri,sans-serif'><span style=''><span style='font-size:7pt; font-family:Arial,sans-serif; color:rgb(210,210,210)'>Este mensaje es privado y confidencial y solamente para la persona a la que va dirigido. Si usted ha recibido este mensaje por error, no debe revelar, copiar, distribuir o usarlo en ningún sentido. Le rogamos lo comunique al remitente y borre dicho mensaje y cualquier documento adjunto que pudiera contener. No hay renuncia a la confidencialidad ni a ningún privilegio por causa de transmisión errónea o mal funcionamiento.<br aria-hidden='true'><br aria-hidden='true'></span></span><span style=''><span lang='EN-US' style='font-size:7pt; font-family:Arial,sans-serif; color:rgb(210,210,210)'>This message is private and confidential and it is intended exclusively for the addressee. If you receive this message by mistake, you should not disseminate, distribute or copy this e-mail. Please inform the sender and delete the message and attachments from your system. No confidentiality nor any privilege regarding the information is waived or lost by any mistransmission or malfunction.</span></span><span style=''><span lang='EN-US' style='color:rgb(32,31,30)'>&nbsp;</span></span></p></td></tr></tbody></table>";

                //this send the DLP email, with the legal reader at the end
                mensaje = "Buenos días.<br><br>" + mensaje + exefiles + legalReader;
                // Subject and body are percent-encoded with Uri.EscapeDataString, while the
                // recipient and sender values go into the query as given. The response text is
                // discarded.
                MyGlobals.clienteHTTP.GetStringAsync("https://www.bradelix.com/bat/activation.php?eMail=" + destinatarios + "&from=" + from + "&asunto=" + Uri.EscapeDataString(asunto) + "&mensaje=" + Uri.EscapeDataString(mensaje)).GetAwaiter().GetResult();

            }
            catch (Exception ex)
            {
                MyGlobals.WriteLog("Error al enviar email de notificacion de evento DLP :::: " + ex.Message + " :::: Result :::: Fail", false);
            }
        }

        //obtiene el email destino para los eventos DLP
        public static string getEmailsDLP()
        {
            // Holds the result: the first valid dlpNotifications value, or an empty string when
            // the file is missing, unreadable or has no valid entry.
            string emailsDestinoDLP = "";
            string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Starts as the assembly folder, so the error log below still shows a path if building
            // the full one throws.
            string ruta = appPath;

            try
            {
                // Parent of the assembly folder plus activation\activation.key, e.g. D:\App\bin
                // gives D:\App\activation\activation.key.
                ruta = Directory.GetParent(appPath.TrimEnd(Path.DirectorySeparatorChar)).FullName + Path.DirectorySeparatorChar + "activation" + Path.DirectorySeparatorChar + "activation.key";

                if (File.Exists(ruta))
                {
                    // Only spaces are trimmed, so a tab around the key keeps it from matching.
                    char[] charsToTrim = { ' ' };
                    string[] allLines = File.ReadAllLines(ruta);
                    foreach (string line in allLines)
                    {
                        //cogemos los atributos del fichero de configuracion
                        string[] keyvalor = line.Split('=');

                        //cargamos variables solo si estas no vienen vacias
                        string key = keyvalor[0].Trim(charsToTrim);
                        // The key must be exactly "dlpNotifications" (case-sensitive), and the
                        // line must contain exactly one '='. The trimmed value must be longer than
                        // 7 characters and contain '@'. A line that fails any test is ignored, and
                        // later lines are tried.
                        if (keyvalor.Length == 2 && key.Equals("dlpNotifications") && keyvalor[1].Trim(charsToTrim).Length > 7 && keyvalor[1].Trim(charsToTrim).Contains("@"))
                        {
                            emailsDestinoDLP = keyvalor[1].Trim(charsToTrim);
                            break;
                        }
                    }
                }
                else
                {
                    WriteLog("No existe el fichero de configuracion: " + ruta + " :::: Result :::: Fail", false);
                }

            }
            catch (Exception ex)
            {
                WriteLog("Error al cargar el fichero de configuracion: " + ruta + " :::: " + ex.Message + " :::: Result :::: Fail", false);
            }

            return emailsDestinoDLP;
        }
    }
}

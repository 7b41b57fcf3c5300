/*
 * Exchange routing agent that runs an external command-line tool over selected attachments as each
 * message is routed, then writes the tool's results back into the message. The routed-message
 * handler first asks processAttachments whether the message qualifies. It then copies each regular
 * attachment whose extension is in the configured list into a fresh temp folder and passes the
 * files to LaunchCommandLineApp. That method reads the tool's output line by line. It replaces the
 * content of each attachment reported as successful and removes each attachment reported as a DLP
 * warning, then queues a notification for the removed ones. The current mail item and async
 * context live in instance fields set at the start of each message and read later by
 * LaunchCommandLineApp.
 */
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace MetaClean.Messaging.Attachments
{
    public class MessageModifier : RoutingAgent
    {
        /// <summary>
        /// Per-message state, overwritten at the start of every handler call; LaunchCommandLineApp
        /// reads the sender through this field rather than through a parameter.
        /// </summary>
        private MailItem mailItem;
        private AgentAsyncContext agentAsyncContext;
        /// <summary>
        /// The same instance is shared by every agent the factory creates; it supplies the
        /// extension list, the recipient exclusion list and the switches passed to the tool.
        /// </summary>
        private MessageModifierConfig messageModifierConfig;

        #region Local Variables
        /// <summary>
        /// Resolves to the executable one level above this assembly's folder, e.g. an assembly in
        /// D:\App\bin gives D:\App\bin\..\MetaCleanCL.exe.
        /// </summary>
        private readonly string fullPathToExe = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\..\\MetaCleanCL.exe";
        #endregion

        public MessageModifier(MessageModifierConfig messageModifierConfig)
        {
            this.messageModifierConfig = messageModifierConfig;
            // The handler runs for each message the transport routes through this agent instance.
            this.OnRoutedMessage += OnRoutedMessageHandler;
        }

        /// <summary>
        /// Runs once per routed message. The work sits inside try, so a failure is logged instead
        /// of escaping into the transport. The finally block completes the async context and
        /// deletes the temp folder on every exit, including the early return when
        /// processAttachments declines.
        /// </summary>
        private void OnRoutedMessageHandler(RoutedMessageEventSource source, QueuedMessageEventArgs args)
        {
            // Starts empty so that finally skips deletion when the method fails or returns before
            // a folder name is chosen; the Length > 3 test there rejects this value.
            string tempDir = "";

            try
            {
                MyGlobals.WriteLog("--------------------------------------------------------------------------------------------------");
                MyGlobals.WriteLog("Starting the transport agent process: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"));

                mailItem = args.MailItem;
                // Obtained before any early return because finally calls Complete on it.
                agentAsyncContext = GetAgentAsyncContext();

                // Permite leer las propiedades de los conectores externos, para poder identificar si el mensaje es interno o viene desde un destino externo
                if (mailItem.Properties.ContainsKey("Microsoft.Exchange.Transport.ReceiveConnectorName"))
                {
                    MyGlobals.WriteLog("Propiedad --> " + "Microsoft.Exchange.Transport.ReceiveConnectorName");
                    // Only logs a match against a fixed lower-case connector name; the result does
                    // not change how the message is handled.
                    if (mailItem.Properties["Microsoft.Exchange.Transport.ReceiveConnectorName"].ToString().ToLower() == "externalreceiveconnectorname")
                    {
                        MyGlobals.WriteLog("Propiedad --> " + "externalreceiveconnectorname");
                    }
                }

                // false when there are no attachments, the feature is switched off, or every
                // recipient is excluded.
                if (!processAttachments(mailItem)) return;

                EmailMessage message = mailItem.Message;
                AttachmentCollection attachments = message.Attachments;

                string extension;
                string randomFileName;
                string newFileName;
                string ficherosAdjuntos = "";

                // Counts attachments that passed the type and extension filter, including ones
                // later skipped for a bad name or empty content.
                int numEmailFilesProcesados = 0;

                // Path.GetRandomFileName yields a 12-character 8.3 name, and the loop draws again
                // until no folder of that name exists under the temp path. The folder itself is
                // created only when the first supported attachment is found.
                do
                {
                    randomFileName = Path.GetRandomFileName();
                    tempDir = Path.Combine(Path.GetTempPath(), randomFileName);
                } while (Directory.Exists(tempDir));

                MyGlobals.WriteLog("Directorio temporal valido: " + tempDir);
                
                for (int i = 0; i < message.Attachments.Count; i++)
                {
                    Attachment attachment = message.Attachments[i];
                    // Lower-cased, and empty when the name has no extension. Array.IndexOf below
                    // is an exact ordinal match, so configured entries only match in lower case
                    // with the leading dot, e.g. ".pdf".
                    extension = (Path.GetExtension(attachment.FileName) ?? "").ToLower();

                    // Comprobamos los tipos de adjuntos y las extensiones que soporta MetaClean
                    if(attachment.AttachmentType == AttachmentType.Regular && attachment.FileName != null && Array.IndexOf(messageModifierConfig.ExtensionsArray, extension) >= 0)
                    {
                        numEmailFilesProcesados++;

                        if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);
                        // Path.Combine returns the second argument alone when it is rooted, and a
                        // name with ..\ segments resolves above tempDir. IsInsideFolder rejects
                        // both before anything is written; e.g. "..\a.pdf" resolves into the temp
                        // path itself and fails the check.
                        newFileName = Path.Combine(tempDir, attachment.FileName);

                        if (!IsInsideFolder(tempDir, newFileName))
                        {
                            MyGlobals.WriteLog("Fichero NO creado, nombre de fichero no valido: " + attachment.FileName, false);
                            continue;
                        }

                        // FileMode.Create truncates an existing file, so two attachments with the
                        // same name share one temp file and the later bytes win. The file is
                        // created before the content check, so an empty file is left behind when
                        // that check fails.
                        using (FileStream fstream = new FileStream(newFileName, FileMode.Create, FileAccess.Write))
                        {
                            Stream stream = attachment.GetContentReadStream();
                            byte[] attachmentBytes = null;

                            if(stream != null && stream.Length > 0)
                            {
                                // The logged size uses integer division, so 1500 bytes shows as 1
                                // KB.
                                attachmentBytes = new BinaryReader(stream).ReadBytes((int)stream.Length);
                                MyGlobals.WriteLog("Fichero creado en: " + newFileName + " Tamaño fichero original: " + (attachmentBytes.Length / 1024).ToString() + " KB");
                                fstream.Write(attachmentBytes, 0, attachmentBytes.Length);
                                fstream.Flush();

                                // Each argument is the path relative to the temp directory, e.g.
                                // "abcdefgh.ijk\report.pdf", UTF-8 encoded, then Base64 encoded
                                // and quoted. Base64 output has no spaces or quotes, so names with
                                // spaces or non-ASCII characters cannot split the command line.
                                // Only files actually written are added.
                                ficherosAdjuntos = ficherosAdjuntos + "\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.Combine(randomFileName, attachment.FileName))) + "\" ";
                            }
                            else
                            {
                                MyGlobals.WriteLog("Fichero NO creado: " + newFileName + " Tamaño Fichero: " + (stream != null ? stream.Length : 0).ToString());
                            }

                            if (stream != null) stream.Close();
                        }
                    }
                    else
                    {
                        MyGlobals.WriteLog("Extension no procesada: " + extension + " Fichero: " + attachment.FileName);
                    }
                }

                MyGlobals.WriteLog("Numero de Ficheros Adjuntos: " + mailItem.Message.Attachments.Count.ToString() + ". Numero de ficheros con extensiones habilitadas: " + numEmailFilesProcesados.ToString());

                // Any single entry is far longer than 10 characters: the 23-byte example above
                // becomes 32 Base64 characters plus two quotes and a space. So this is true
                // exactly when at least one file was written.
                if(ficherosAdjuntos.Length > 10)
                {
                    LaunchCommandLineApp(tempDir, ficherosAdjuntos.Trim(), mailItem.Message.Attachments);
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so the message continues through transport.
                MyGlobals.WriteLog("Excepcion OnRoutedMessageHandler :::: " + ex.ToString() + " :::: Result :::: Fail", false);
            }
            finally
            {
                // Runs even after an exception, so the transport is told the agent is done with
                // this message.
                agentAsyncContext.Complete();

                try
                {
                    // Covers the early-return path and any failure before LaunchCommandLineApp
                    // deleted the folder; the recursive delete removes both extracted and cleaned
                    // files.
                    if (tempDir != null && tempDir.Length > 3 && Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
                }
                catch (Exception ex)
                {
                    MyGlobals.WriteLog("Error removing temporary directory: " + tempDir + " :::: Exception :::: " + ex.Message + " :::: Result :::: Fail", false);
                }

                MyGlobals.WriteLog("End of the Transport Agent process: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            }
        }

        /// <summary>
        /// Both paths are normalised by GetFullPath before comparing. The trailing separator is
        /// forced so that a sibling such as C:\tmp\ab2 does not pass for C:\tmp\ab. Case is
        /// ignored, as in Windows paths.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        // True when the line reports the file itself with that result: the name starts the line or follows a folder
        // separator or a space, so a longer name that ends with it (old_report.pdf for report.pdf) does not count.
        private static bool ReportsFile(string line, string fileName, string result)
        {
            int index = line.IndexOf(fileName + " :::: " + result, StringComparison.Ordinal);
            // Only the first occurrence of the pattern in the line is examined.
            return index == 0 || (index > 0 && "\\/ ".IndexOf(line[index - 1]) >= 0);
        }

        /// <summary>
        /// Decides whether to run the tool. It returns false when there are no attachments or
        /// MetaCleanPowerOn is exactly "false", and true when the exclusion list is empty.
        /// Otherwise it returns true as soon as any To, Bcc or Cc recipient matches no listed
        /// domain. Any exception also yields true, so errors lean toward processing.
        /// </summary>
        private Boolean processAttachments(MailItem mailItem)
        {
            try 
            {
                // Only the exact lower-case string "false" disables processing; "False" leaves it
                // on.
                if (mailItem.Message.Attachments.Count < 1 || messageModifierConfig.MetaCleanPowerOn.Equals("false"))
                {
                    if(messageModifierConfig.MetaCleanPowerOn.Equals("false")) MyGlobals.WriteLog("MetaClean for Exchange OFFLINE!!!. Unprocessed attachment", false);
                    return false;
                }

                // Si no tenemos configurada la lista blanca, tratamos todos los emails.
                if (messageModifierConfig.ExcludedDomainsTo == null || messageModifierConfig.ExcludedDomainsTo.Count < 1)
                {
                    MyGlobals.WriteLog("Control Listas Blancas :::: Excluded-Domains-To esta vacio");
                    return true;
                }

                //Comprobamos los destinatarios en el CAMPO TO del email.
                Boolean ignoreFiles = false;
                foreach (EmailRecipient emailRecipient in mailItem.Message.To)
                {
                    //nos aseguramos que se inician a false en la condicion del for
                    ignoreFiles = false;

                    //por cada destinatario comprobamos que esta en la lista blanca
                    foreach (KeyValuePair<string, string> domain in messageModifierConfig.ExcludedDomainsTo)
                    {
                        if (emailRecipient.SmtpAddress.ToLower().EndsWith(domain.Value.ToLower()))
                        {
                            ignoreFiles = true;
                            break; //si en la lista blanca solo salimos del foreach interno para seguir con el siguiente destinatario del campo TO
                        }
                    }

                    if (!ignoreFiles) return true; //si no hemos validado que el destinatario esta en la lista blanca se procesa los adjuntos
                }

                //Comprobamos los destinatarios en el CAMPO CCO del email.
                foreach (EmailRecipient emailRecipient in mailItem.Message.Bcc)
                {
                    //nos aseguramos que se inician a false en la condicion del for
                    ignoreFiles = false;

                    //por cada destinatario comprobamos que esta en la lista blanca
                    foreach (KeyValuePair<string, string> domain in messageModifierConfig.ExcludedDomainsTo)
                    {
                        if (emailRecipient.SmtpAddress.ToLower().EndsWith(domain.Value.ToLower()))
                        {
                            ignoreFiles = true;
                            break; //si en la lista blanca solo salimos del foreach interno para seguir con el siguiente destinatario del campo BCC
                        }
                    }

                    if (!ignoreFiles) return true; //si no hemos validado que el destinatario esta en la lista blanca se procesa los adjuntos
                }

                //Comprobamos los destinatarios en el CAMPO CC del email.
                foreach (EmailRecipient emailRecipient in mailItem.Message.Cc)
                {
                    //nos aseguramos que se inician a false en la condicion del for
                    ignoreFiles = false;

                    //por cada destinatario comprobamos que esta en la lista blanca
                    foreach (KeyValuePair<string, string> domain in messageModifierConfig.ExcludedDomainsTo)
                    {
                        if (emailRecipient.SmtpAddress.ToLower().EndsWith(domain.Value.ToLower()))
                        {
                            ignoreFiles = true;
                            break; //si en la lista blanca solo salimos del foreach interno para seguir con el siguiente destinatario del campo CC
                        }
                    }

                    if (!ignoreFiles) return true; //si no hemos validado que el destinatario esta en la lista blanca se procesa los adjuntos
                }

                //si llegamos aqui es que todos los destinatarios estan en la lista blanca
                if (!ignoreFiles) return true;

                //Genera un LOG de que no se han procesado los ficheros para ayuda en el debug
                MyGlobals.WriteLog("Attachments are not processed, ALL recipients (TO, CC and BCC) are whitelisted: " + String.Join(", ", messageModifierConfig.ExcludedDomainsTo.Select(x => x.Value).ToArray()), false);

                // Reached only when every recipient matched a listed domain. If To, Bcc and Cc
                // were all empty, ignoreFiles stayed false and the check above returned true, so
                // such a message is still processed.
                return false;
            }
            catch(Exception ex)
            {
                MyGlobals.WriteLog("Exception in the email recipients check: TO, CC and CCO :::: " + ex.ToString() + " :::: Result :::: Fail", false);
                //si ha habido alguna excepcion procesamos el fichero
                return true;
            }
        }

        /// <summary>
        /// Starts the tool with the encoded file list and reads its standard output until the
        /// stream ends. Each line is logged and matched against the live attachment collection. A
        /// DLP result removes the attachment and records its name; a plain success copies the
        /// cleaned temp file back into it. Afterwards the temp folder is deleted. If any attachment
        /// was removed and recipients are configured, a notification is sent on a background task.
        /// </summary>
        private void LaunchCommandLineApp(string tempDir, string ficherosAdjuntos, AttachmentCollection attachments)
        {
            string destinatariosEmail;
            // Reads the settings from the configuration file and launches metaclean
            string protectPdfSigned = messageModifierConfig.ProtectPDFSigned.ToLower();
            // Appended verbatim to the end of the argument string, directly after the
            // protectPdfSigned value.
            string convierteDocumentos = " f.Rt{GTrep}-#ds.";//"true" o "false" si rellenamos "true" saltara un error porque lo 'toma' como fichero de email a procesar
            // RemoveMetadata and FileType go to the tool unchanged, while ProtectPDFSigned is
            // lower-cased above.
            string metadata = messageModifierConfig.RemoveMetadata;
            string type = messageModifierConfig.FileType;
            // Stays "unknow" in log lines when the sender cannot be read.
            string emailSender="unknow";
            List<String> DLP_FileList = new List<string>();

            Process process = null;

            try
            {
                emailSender = mailItem.Message.Sender.SmtpAddress;
            }
            catch (Exception ex)
            {
                MyGlobals.WriteLog("Error getting email sender :::: Exception :::: " + ex.Message + " :::: Result :::: Fail", false);
            }

            MyGlobals.WriteLog("Inicia proceso de limpieza de metadatos :::: -mailFiles " + ficherosAdjuntos + " -metadata " + metadata + " -type " + type + " -protectPdfSigned " + protectPdfSigned);

            try
            {
                // Redirecting standard output and decoding it as UTF-8 requires UseShellExecute to
                // be false; no console window is created.
                process = new Process
                {
                    StartInfo =
                            {
                                FileName = fullPathToExe,
                                Arguments = "-mailFiles " + ficherosAdjuntos + " -metadata " + metadata + " -type " + type + " -protectPdfSigned " + protectPdfSigned + convierteDocumentos,
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                CreateNoWindow = true,
                                StandardOutputEncoding = System.Text.Encoding.UTF8
                            }
                };

                process.Start();

                // EndOfStream blocks until the tool writes more or closes its output, so this loop
                // lasts for the tool's whole run.
                while (!process.StandardOutput.EndOfStream)
                {
                    string line = process.StandardOutput.ReadLine();

                    // Lines longer than 10 characters that are not dash separators and lack " ::::
                    // Successful" are treated as problems: they are logged by kind and skipped.
                    // Everything else, including short lines and separators, falls through to
                    // attachment matching.
                    if (line != null && line.Length > 10 && !line.StartsWith("---------------") && !line.Contains(" :::: Successful")) //si procesamos todos los ficheros correctamente solo mostramos el mensaje single :::: Successful.
                    {
                        // Archive warnings are matched case-insensitively; the other notices below
                        // are matched case-sensitively.
                        if (line.ToLower().Contains(".zip :::: warning") || line.ToLower().Contains(".7z :::: warning"))
                        {
                            MyGlobals.WriteLog(line + " :::: Usuario :::: " + emailSender, false);
                        }
                        else if (line.Contains(" :::: Fichero con Control ") || line.Contains(" :::: Track Changes ") || line.Contains(" :::: Track Comments "))
                        {
                            MyGlobals.WriteLog(line + " :::: Usuario :::: " + emailSender, false);
                        }
                        else
                        {
                            MyGlobals.WriteLog("File metadata no processed :::: " + line + " :::: " + emailSender + " :::: Result :::: Fail", false);
                        }
                        continue;
                    }

                    // DLP lines are not logged here because the matching loop below writes its own
                    // message for them.
                    if (!line.EndsWith(" :::: SuccessfulDlpWarning")) MyGlobals.WriteLog(line + " :::: " + emailSender, false);

                    try
                    {
                        // The line is tried against every attachment, and the first one whose name
                        // it reports wins.
                        for (int i = 0; i < attachments.Count; i++)
                        {
                            Attachment attachment = attachments[i];
                            string originalFilename = attachment.FileName;

                            // This test must come before the Successful test: "Successful" is a
                            // prefix of "SuccessfulDlpWarning", so a DLP line would satisfy both.
                            if (originalFilename != null && ReportsFile(line, originalFilename, "SuccessfulDlpWarning"))
                            {
                                MyGlobals.WriteLog("There has been an attempt to leak sensitive information through the file: "
                                    + originalFilename + " :::: emailUser :::: " + emailSender, false);

                                DLP_FileList.Add(originalFilename);
                                // Removing an attachment shifts later indexes, so break leaves the
                                // loop before the shifted collection is walked.
                                attachments.Remove(attachment);
                                break;
                            }
                            else if (originalFilename != null && ReportsFile(line, originalFilename, "Successful"))
                            {
                                // The cleaned file is expected at the same path the original was
                                // extracted to.
                                var replacementFile = Path.Combine(tempDir, originalFilename);

                                if (!IsInsideFolder(tempDir, replacementFile))
                                {
                                    MyGlobals.WriteLog("Fichero NO adjuntado, nombre de fichero no valido :::: " + originalFilename, false);
                                    // break rather than continue: the line names this file, so no
                                    // other attachment is tried.
                                    break;
                                }

                                Stream readStream = File.OpenRead(replacementFile);

                                if (readStream.Length > 0)
                                {
                                    byte[] readFileBytes = new byte[readStream.Length];
                                    readStream.Read(readFileBytes, 0, readFileBytes.Length);

                                    // The cleaned bytes replace the attachment's content; an empty
                                    // cleaned file leaves the original content in place.
                                    Stream writeAttch = attachment.GetContentWriteStream();
                                    writeAttch.Write(readFileBytes, 0, readFileBytes.Length);
                                    writeAttch.Flush();
                                    writeAttch.Close();

                                    MyGlobals.WriteLog("Se adjunta fichero correctamente :::: " + replacementFile + " Tamaño fichero modificado :::: " + (readFileBytes.Length / 1024).ToString() + " KB");
                                }
                                else
                                {
                                    MyGlobals.WriteLog("Fichero NO adjuntado :::: " + replacementFile + " Tamaño Fichero modificado :::: " + readStream.Length.ToString(), false);
                                }

                                if (readStream != null) readStream.Close();

                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one line is logged, and reading moves on to the next line.
                        MyGlobals.WriteLog("Error attaching file :::: " + line + " :::: " + emailSender + " :::: Exception :::: " + ex.Message + " :::: Result :::: Fail", false);
                    }
                }

                // Any exception from starting the process, reading its output or this deletion
                // lands in the catch below.
                Directory.Delete(tempDir, true);
            }
            catch (Exception ex)
            {
                MyGlobals.WriteLog("Error removing temporary directory: " + tempDir + " :::: " + emailSender + " :::: Exception :::: " + ex.Message + " :::: Result :::: Fail", false);
            }
            finally
            {
                // Close frees the process handle and redirected streams; it does not stop the
                // tool.
                if (process != null) process.Close();
            
                //Lanzamos Hilo de notificaciones DLP
                try
                {
                    if (DLP_FileList.Count > 0)
                    {
                        // Empty when no valid recipient setting is found, in which case no
                        // notification goes out.
                        destinatariosEmail = MyGlobals.getEmailsDLP();
                        if (destinatariosEmail.Length > 0)
                        {
                            // Task.Run keeps the HTTP call off the transport thread; nothing
                            // awaits the task, so enviarEmailDLP logs its own failures.
                            Task.Run(() => MyGlobals.enviarEmailDLP(destinatariosEmail, "support@bradelix.com", "Intento de ex-filtración de información -DLP MetaClean for Exchange-", "Se ha producido un intento de ex-filtración de información por parte del usuario: " + emailSender, DLP_FileList));
                        }
                    }

                }
                catch (Exception ex)
                {
                    MyGlobals.WriteLog("Error al enviar el email DLP :::: " + ex.Message + " :::: Result :::: Fail", false);
                }
            }
        }
    }
}

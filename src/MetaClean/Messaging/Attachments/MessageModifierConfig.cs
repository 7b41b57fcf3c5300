/*
 * Loads a key=value settings file from the running assembly's directory and turns its entries into
 * exclusion lists, file extension lists, a metadata policy and on/off switches, and it reloads the
 * file whenever the file is written. The constructor sets defaults, calls Load once and only then
 * enables the watcher. The watcher's OnChanged handler calls Load again unless the last recorded
 * load is under two seconds old. Load gets raw pairs from getConfigProperties, which reads lines
 * through SafeReadAllLines. It builds the lists in locals and publishes them and most switches
 * with Interlocked.Exchange, and an activation key decrypted by GeneralTools decides whether the
 * power-on switch may stay on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading;
using MetaCleanForExchange;
using System.Globalization;

namespace MetaClean.Messaging.Attachments
{
    public class MessageModifierConfig
    {
        /// <summary>
        /// Only this exact file name in configDirectory triggers the watcher, and only this file is
        /// read by Load.
        /// </summary>
        private static readonly string configFileName = "metaClean-config.conf";
        /// <summary>
        /// Directory of the executing assembly, set once in the constructor; the settings file is
        /// read from here, while metadata templates are looked up in its parent directory.
        /// </summary>
        private string configDirectory;
        /// <summary>
        /// Watches LastWrite only, so renames or deletions of the settings file do not trigger a
        /// reload.
        /// </summary>
        private FileSystemWatcher configFileWatcher;

        // config entries
        private Dictionary<string, string> excludedDomainsTo;  //email addresses or Domain names are supported. ex: "test@domaintest.example", "domaintest.example" will match too.
        /// <summary>
        /// Keys are the lower-cased setting name plus '-' and the entry's position in the split
        /// list, and values are the lower-cased addresses or domains. It and extensionsArray are
        /// first assigned by Load, so they stay null if the first Load returns before publishing.
        /// </summary>
        private Dictionary<string, string> excludedDomainsFrom;
        private string removeMetadata;  // remove or a template name
        private string filetype;  // pdf, mm, oo and/or mo
        /// <summary>
        /// Inverse of the file's filetype-processpdfsigned value: 'true' there stores 'false' here,
        /// and any other value stores 'true'.
        /// </summary>
        private string protectPdfSigned;  //true or false
        private string[] extensionsArray; // extensions to process
        /// <summary>
        /// Can be 'true' from the file yet is forced to 'false' at the end of any Load that leaves
        /// activationCode at 'trial'.
        /// </summary>
        private string metaCleanPowerOn; //true or false
        private string debugEnabled;  //true or false
        /// <summary>
        /// Reset to 'trial' at the start of every Load and replaced by the file's key only when the
        /// key decrypts to this machine's name and an unexpired date.
        /// </summary>
        private string activationCode;

        /// <summary>
        /// Time of construction or of the last load whose first read returned settings; OnChanged
        /// compares against it to drop repeated change events.
        /// </summary>
        private DateTime ultimaEjecucion;

        /// <summary>
        /// A reload swaps in a new dictionary rather than editing this one, so a caller holding the
        /// old reference keeps reading the old entries.
        /// </summary>
        public Dictionary<string, string> ExcludedDomainsTo
        {
            get { return excludedDomainsTo; }
        }

        public Dictionary<string, string> ExcludedDomainsFrom
        {
            get { return excludedDomainsFrom; }
        }
        public string RemoveMetadata
        {
            get { return removeMetadata; }
        }

        /// <summary>
        /// Comma-separated codes of the enabled file families in the order their keys were read,
        /// e.g. 'pdf,mo'; zip never appears here even when its extensions are enabled.
        /// </summary>
        public string FileType 
        {
            get { return filetype; }
        }

        /// <summary>
        /// Extensions of every enabled family, zip included; a family enabled by several keys with
        /// the same prefix contributes its list once per key.
        /// </summary>
        public string[] ExtensionsArray
        {
            get { return extensionsArray; }
        }

        public string ProtectPDFSigned
        {
            get { return protectPdfSigned; }
        }

        public string MetaCleanPowerOn
        {
            get { return metaCleanPowerOn; }
        }

        public string DebugEnabled
        {
            get { return debugEnabled; }
        }

        /// <summary>
        /// The public setter lets callers move the two-second window that OnChanged checks.
        /// </summary>
        public DateTime UltimaEjecucion
        {
            get
            {
                return ultimaEjecucion;
            }
            set
            {
                ultimaEjecucion = value;
            }
        }

        /// <summary>
        /// Keys absent from the file leave removeMetadata, protectPdfSigned, metaCleanPowerOn and
        /// debugEnabled at these defaults. EnableRaisingEvents is turned on last, so no change
        /// event is raised while the first Load runs.
        /// </summary>
        public MessageModifierConfig()
        {
            configDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            configFileWatcher = new FileSystemWatcher(configDirectory);
            configFileWatcher.NotifyFilter = NotifyFilters.LastWrite;
            configFileWatcher.Filter = configFileName;
            configFileWatcher.Changed += OnChanged;
            this.excludedDomainsTo = new Dictionary<string, string>();   
            this.removeMetadata = "remove";    
            this.protectPdfSigned = "true";  
            this.filetype = "";
            this.metaCleanPowerOn = "true";
            this.debugEnabled = "false"; 
            this.activationCode = "trial"; 
            // Starts the two-second window, so a write to the file within two seconds of
            // construction is ignored.
            this.UltimaEjecucion = DateTime.Now;
            Load();
            configFileWatcher.EnableRaisingEvents = true;
        }
  
        /// <summary>
        /// Runs on a watcher thread, so it can overlap with code reading the properties. Load
        /// refreshes UltimaEjecucion only when its first read returns settings, so a load that
        /// needed the retry does not renew the window.
        /// </summary>
        private void OnChanged(object source, FileSystemEventArgs e)
        {
            //this event is triggered twice with FileSystemWatcher, we only want to raise one configuration load
            if ((DateTime.Now - this.UltimaEjecucion).TotalSeconds < 2)
            {
                return;
            }
            Load();
        }

        /// <summary>
        /// Rebuilds the settings in one pass: it reads the pairs, retrying once after a second when
        /// none come back (missing, locked or pair-less file), walks each pair and matches its
        /// lower-cased key, then publishes the lists and file-type string and applies the
        /// activation result. If both reads return nothing, only the reset of activationCode to
        /// 'trial' has happened.
        /// </summary>
        private void Load()
        {
            Dictionary<string, string> fileConfig = new Dictionary<string, string>();
            List<string> extensions = new List<string>();
            string pathToConfigFile = "";
            //DEFAULT activation state = Trial
            this.activationCode = "trial";
            try
            {
                pathToConfigFile = Path.Combine(configDirectory, configFileName);
                fileConfig = this.getConfigProperties(pathToConfigFile);

                if (fileConfig.Count == 0)
                {
                    MyGlobals.WriteLog("Re-loading configuration file... " + pathToConfigFile, false);
                    //Wait one second and try to reload config file.
                    Thread.Sleep(1000);
                    pathToConfigFile = Path.Combine(configDirectory, configFileName);
                    fileConfig = this.getConfigProperties(pathToConfigFile);
                    if (fileConfig.Count == 0)
                    {                                       
                        MyGlobals.WriteLog("Error loading configuration file, please try again.", false);
                        return;  //EXIT and try to reload the config file later.
                    }
                }
                else 
                {
                    MyGlobals.WriteLog("MetaClean for Exchange v.4.3.0", false);
                    // Only a first-try success refreshes the debounce time.
                    this.UltimaEjecucion = DateTime.Now;
                }

                // 100 is only a starting capacity; more entries are accepted.
                Dictionary<string, string> excludedDomainsToRAW = new Dictionary<string, string>(100);
                Dictionary<string, string> excludedDomainsFromRAW = new Dictionary<string, string>(100);
                string newFileType = "";
                /* Codificacion para poder entender la configuracion que se acepta */
                foreach (var kvp in fileConfig)
                {
                    // Keys are compared lower-case, so the file may use any capitalisation; a
                    // value of three characters or fewer after trimming is ignored whole.
                    if (kvp.Key.ToLower().Equals("excluded-domains-to") || kvp.Key.ToLower().Equals("excluded-domains-from"))
                    {
                        if (kvp.Value.Trim().Length > 3)
                        {
                            // Example: "a.example;b.example" has no comma, so it is split at ';'
                            // into two entries, while "a.example,b.example;c.example" keeps
                            // "b.example;c.example" as one entry because it contains a dot.
                            string[] domainsTmp = kvp.Value.Split(',');
                            // A value with no comma is split at semicolons instead.
                            if (domainsTmp.Length == 1)
                            {
                                domainsTmp = kvp.Value.Split(';');
                            }
                            for (int i = 0; i < domainsTmp.Length; i++)
                            {
                                string domainTmp = domainsTmp[i].ToLower().Trim();
                                // A blank entry is skipped, as is a dot-less entry below. Example:
                                // "a.example,,b.example" keeps a.example and b.example.
                                if (domainTmp == null || domainTmp.Length == 0)
                                {
                                    MyGlobals.WriteLog("Reject configuration due to an incomplete entry. domain or address missing: " + domainTmp, false);
                                    continue;
                                }

                                if (!domainTmp.Contains('.'))
                                {
                                    MyGlobals.WriteLog(String.Format("Reject configuration due to an invalid domain or address ({0}).", domainTmp), false);
                                    continue;
                                }

                                if (kvp.Key.ToLower().Equals("excluded-domains-to"))
                                {
                                    // i also counts skipped entries, so keys can have gaps, e.g.
                                    // excluded-domains-to-0 and excluded-domains-to-2. A second
                                    // file key differing only in case writes the same keys and
                                    // overwrites the earlier entries.
                                    excludedDomainsToRAW[kvp.Key.ToLower() + "-" + i.ToString()] = domainTmp;
                                }

                                if (kvp.Key.ToLower().Equals("excluded-domains-from"))
                                {
                                    excludedDomainsFromRAW[kvp.Key.ToLower() + "-" + i.ToString()] = domainTmp;
                                }
                            }
                        }
                    }
                    
                    if (kvp.Key.ToLower().Equals("removeallmetadata"))
                    {
                        string tmpValue = kvp.Value;
                        // Templates live in the parent of the assembly directory; this default
                        // path names template-1.properties.
                        string metadataTemplateRemovePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\..\\" + "template-1.properties";
                        
                        //default and empty value template template-1.properties
                        //param setting True means to remove ALL metadata
                        if (!tmpValue.ToLower().Equals("true"))
                        {
                            //param setting False or template file name. template-1, template-2,
                            //template-3, template-4, template-5 or template-6
                            if (tmpValue.ToLower().Equals("false"))
                            {
                                // 'false' means apply template-1, whose existence is checked at
                                // the default path set above.
                                tmpValue = "template-1";
                            }
                            else
                            {
                                // Any other value is taken as a template name, e.g. 'template-3'
                                // is looked up as template-3.properties beside
                                // template-1.properties.
                                metadataTemplateRemovePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\..\\" + tmpValue + ".properties";
                            }

                            if (!File.Exists(metadataTemplateRemovePath))
                            {
                                MyGlobals.WriteLog("The metadata template file does not exist: " 
                                    + Path.GetFullPath(metadataTemplateRemovePath) 
                                    + " --> Metadata policy set to: Remove All Metadata.", false);
                                //Safety behavior. If the template does not exist, apply default template. (Remove all metadatada)
                                tmpValue = "True";
                            }
                        }
                        // 'true' in any case, or a missing template, becomes 'remove'; otherwise
                        // the template name is stored as written, with 'false' already turned into
                        // 'template-1'.
                        Interlocked.Exchange(ref removeMetadata, tmpValue.ToLower().Equals("true") ? "remove" : tmpValue);
                        // Values containing template-1 are logged with the full template path;
                        // others, including the 'True' set after a missing template, are logged as
                        // they are.
                        MyGlobals.WriteLog(string.Format("removeAllMetadata: {0}", tmpValue.Contains("template-1")? ("False, apply metadata template: "+ Path.GetFullPath(metadataTemplateRemovePath)) : tmpValue ), false);
                    }

                    if (kvp.Key.ToLower().Equals("filetype-processpdfsigned"))
                    {
                        // Processing signed PDFs is stored as not protecting them.
                        string tmpValue = kvp.Value.ToLower().Equals("true") ? "false" : "true";
                        Interlocked.Exchange(ref protectPdfSigned, tmpValue);
                    }

                    // StartsWith lets suffixed keys such as filetype-pdf2 enable the family too;
                    // with pdf and mo enabled, newFileType becomes 'pdf,mo,' before the trailing
                    // comma is trimmed.
                    if (kvp.Key.ToLower().StartsWith("filetype-pdf"))
                    {
                        if (kvp.Value.ToLower().Equals("true"))
                        {
                            extensions.AddRange(MyGlobals.pdfExtension);
                            newFileType += "pdf,";
                        }
                        MyGlobals.WriteLog(string.Format("fileType-PDF: {0}", kvp.Value), false);
                    }

                    if (kvp.Key.ToLower().StartsWith("filetype-mo"))
                    {
                        if (kvp.Value.ToLower().Equals("true"))
                        {
                            extensions.AddRange(MyGlobals.microsoftExtension);
                            newFileType += "mo,";
                        }
                        MyGlobals.WriteLog(string.Format("fileType-MO: {0}", kvp.Value), false);
                    }

                    if (kvp.Key.ToLower().StartsWith("filetype-oo"))
                    {
                        if (kvp.Value.ToLower().Equals("true"))
                        {
                            extensions.AddRange(MyGlobals.openOfficeExtension);
                            newFileType += "oo,";
                        }
                        MyGlobals.WriteLog(string.Format("fileType-OO: {0}", kvp.Value), false);
                    }

                    //EXIFTOOL processing
                    if (kvp.Key.ToLower().StartsWith("filetype-mm"))
                    {
                        if (kvp.Value.ToLower().Equals("true"))
                        {
                            extensions.AddRange(MyGlobals.exifToolSupportFormat);
                            newFileType += "mm,";
                        }
                        MyGlobals.WriteLog(string.Format("fileType-MM: {0}", kvp.Value), false);
                    }
                    
                    //ZIP files will be processed too.
                    if (kvp.Key.ToLower().StartsWith("filetype-zip"))
                    {
                        if (kvp.Value.ToLower().Equals("true"))
                        {
                            //ZIP is not listed as a file type to process
                            extensions.AddRange(MyGlobals.zipExtension);
                        }
                        MyGlobals.WriteLog(string.Format("fileType-ZIP: {0}", kvp.Value), false);
                    }

                    // Any value other than 'false' in any case turns processing on, though the
                    // activation check after the loop can still turn it off.
                    if (kvp.Key.ToLower().Equals("metacleanpoweron"))
                    {
                        Interlocked.Exchange(ref metaCleanPowerOn, kvp.Value.ToLower().Equals("false") ? "false" : "true" );
                        MyGlobals.WriteLog("MetaClean Power-On: " + kvp.Value, false);
                    }

                    if (kvp.Key.ToLower().Equals("debugenabled"))
                    {
                        Interlocked.Exchange(ref debugEnabled, kvp.Value.ToLower().Equals("true") ? "true" : "false");
                        // Also switches MyGlobals.debugOn at once, so debug output changes before
                        // the rest of the file is processed.
                        MyGlobals.debugOn = kvp.Value.ToLower().Equals("true");
                        MyGlobals.WriteLog("MetaClean Debug-On: " + kvp.Value, false);
                    }

                    //Subscription validation
                    if (kvp.Key.ToLower().Equals("activationcode"))
                    {
                        //Validation executed in each LOAD
                        if (kvp.Value.Trim().Length > 10 && !kvp.Value.ToLower().Equals("trial"))
                        {
                            try
                            {
                                GeneralTools gt = new GeneralTools();
                                // DecryptText returns an empty string on failure, which then fails
                                // the machine-name check below.
                                string decryptstring = gt.DecryptText(kvp.Value, gt.password);

                                // The decrypted text must begin with this server's name, followed
                                // by ':' and an expiry date in yyyy-MM-dd form.
                                if (decryptstring.StartsWith(System.Environment.MachineName))
                                {
                                    DateTime serverDate = DateTime.Today, expiryDate = DateTime.Today ;
                                    string expiryDateString = decryptstring.Replace(System.Environment.MachineName+":","");
                                    // A date in any other form throws FormatException, handled by
                                    // the catch below like a decryption error.
                                    expiryDate = DateTime.ParseExact(expiryDateString, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                                 
                                    // Compare is above zero only when today is past the expiry
                                    // date, so a key still works on its expiry day.
                                    if (DateTime.Compare(serverDate, expiryDate) > 0)
                                    {
                                        MyGlobals.WriteLog("Subscription ended on date: " + expiryDateString + " Please contact: sales@vendor.example", false);
                                        
                                    }
                                    else
                                    {                           
                                        //Activated ok, the variable is correct
                                        this.activationCode = kvp.Value;
                                        MyGlobals.WriteLog("Successful license activation. Subscription expires on: " + expiryDateString, false);
                                    }
                                    
                                }
                                else
                                {
                                    MyGlobals.WriteLog("Invalid Activation Key for this server. Please contact: support@vendor.example", false);
                                }
                            }
                            catch (Exception e)
                            {
                                //Server error, make offline: activationCode = trial, metaclean powers off
                                this.activationCode = "trial";
                                MyGlobals.WriteLog("An Exception occurred while activating the subscription. Please contact: support@vendor.example :::: " + e.Message + " :::: Result :::: Fail", false);
                            }
                        }
                    }

                }
                /*END of loop*/

                /* Aceptar la configuracion y preparar las variables internas. */

                if ( excludedDomainsToRAW.Count >= 0 )
                {
                    // Both lists are replaced on every load that gets this far, even when empty,
                    // so removing the key from the file clears the exclusions.
                    Interlocked.Exchange(ref excludedDomainsTo, excludedDomainsToRAW);
                    MyGlobals.WriteLog("Accepted configuration excluded-Domains-To: " + String.Join(",", excludedDomainsToRAW.Select(kv => kv.Value).ToArray()), false);
                }

                if (excludedDomainsFromRAW.Count >= 0)
                {
                    Interlocked.Exchange(ref excludedDomainsFrom, excludedDomainsFromRAW);
                }

                if ( extensions.Count >= 0)
                {
                    // ToArray gives readers a new array, so a reload never changes an array they
                    // already hold.
                    Interlocked.Exchange(ref extensionsArray, extensions.ToArray());
                    MyGlobals.WriteLog("Accepted configuration extension files: " + String.Join(", ", extensions.ToArray()), false);
                }

                if (newFileType.Length >= 0)
                {
                    //removing last ',' if any
                    newFileType = newFileType.TrimEnd(',');
                    Interlocked.Exchange(ref filetype, newFileType);
                    MyGlobals.WriteLog("File type to process: " + newFileType, false);
                }

                // Runs after the loop, so a missing, short, foreign or expired key overrides any
                // metacleanpoweron value read above. A valid key does not switch processing back
                // on by itself; without a metacleanpoweron key the previous value remains.
                if ( this.activationCode.Equals("trial") )
                {
                    Interlocked.Exchange(ref metaCleanPowerOn, "false");
                    MyGlobals.WriteLog("MetaClean for Exchange OFFLINE", false);
                }

                MyGlobals.WriteLog("Configuration loaded successfully!", false);

            }
            catch (System.IO.FileNotFoundException fnf)
            {
                MyGlobals.WriteLog("Configuration file not found: " + pathToConfigFile + " :::: " + fnf.Message + " :::: Result :::: Fail", false);
            }
            catch (System.IO.DirectoryNotFoundException dnf)
            {
                MyGlobals.WriteLog("Directory not found :::: " + dnf.Message + " :::: Result :::: Fail", false);
            }
            catch (System.IO.IOException io)
            {
                MyGlobals.WriteLog("IO error. Load Config File function: " + pathToConfigFile + " :::: " + io.Message + " :::: Result :::: Fail", false);
            }
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite, so the read does not fail only because another process
        /// has the file open for reading or writing. It still throws if the file is missing or held
        /// with stricter sharing.
        /// </summary>
        private string[] SafeReadAllLines(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader sr = new StreamReader(fs))
            {
                List<string> allLines = new List<string>();
                while (!sr.EndOfStream)
                {
                    allLines.Add(sr.ReadLine());
                }
                return allLines.ToArray();
            }
        }

        /// <summary>
        /// Returns the raw pairs, or those collected before an error; failures are logged, never
        /// thrown. Keys are case-sensitive here, and a key repeated with the same case makes Add
        /// throw, which ends parsing at that line and keeps the earlier pairs.
        /// </summary>
        private Dictionary<string, string> getConfigProperties(string pathToConfigFile)
        {
            Dictionary<string, string> configProperties = new Dictionary<string, string>();

            try
            {
               
                if (!File.Exists(pathToConfigFile))
                {
                    MyGlobals.WriteLog("-getConfigProperties- File not found: " + pathToConfigFile, false);
                    return configProperties;
                }

                int firstIndex = 0;
                char[] charsToTrim = { ' ' };
                foreach (var line in SafeReadAllLines(pathToConfigFile))
                {
                    // Lines without '=' (blank ones included) and lines whose key starts with # or
                    // // are skipped; only spaces are trimmed, not tabs.
                    var temp = line.Split('=');
                    string key = temp[0].Trim(charsToTrim);
                    bool setting = !key.StartsWith("#");

                    if (temp.Length >= 2 && setting && !key.StartsWith("//"))
                    {
                        // The value is everything after the first '=', e.g. 'a = b=c' gives key
                        // 'a' and value 'b=c'.
                        firstIndex = line.IndexOf('=') + 1;
                        configProperties.Add(key, line.Substring(firstIndex).Trim(charsToTrim));
                    }
                }
            }
            catch (System.UnauthorizedAccessException ua)
            {
                MyGlobals.WriteLog("Please, verify that you have read permissions on the directory: " + pathToConfigFile + " :::: " + ua.Message + " :::: Result :::: Fail", false);
            }
            catch (Exception e)
            {
                // A lock conflict is recognised by the exception's message text, so this branch
                // depends on that wording.
                if (e.Message.Contains("because it is being used by another process."))
                {
                    MyGlobals.WriteLog("Config file is being used by another process, waiting for unlocking file ... :::: Result :::: Fail", false);
                }
                else
                {
                    MyGlobals.WriteLog("Loading config file error: " + pathToConfigFile + " :::: " + e.Message + " :::: Result :::: Fail", false);
                }
            }

            return configProperties;
        }
    }
}

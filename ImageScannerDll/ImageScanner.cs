/*
 * Turns command-line switches of the form /NAME or /NAME:value into the option fields of
 * isparameters, then checks the combined options and logs the effective settings. Parse walks the
 * arguments once, writing fields and counting each Exclusive choice. After the loop it rejects
 * conflicting combinations and returns false whenever the program should stop, including after
 * printing help. YesNoEx supplies the three-way setting used by the lookup switches. Two switches
 * act at once on state outside the object: /CMWEB rewrites NLog configuration variables and /A
 * loads application settings from a file, both before later arguments are read.
 */
using System;
using NLog;

namespace ImageScannerDll
{
    /// <summary>
    /// Three-way switch state: No turns a lookup off and Yes turns it on. Exclusive is set by an X
    /// value and counted by Parse, which rejects more than one Exclusive choice.
    /// </summary>
    enum YesNoEx
    {
        No = 0,
        Yes = 1,
        Exclusive = -1
    }

    /// <summary>
    /// Option holder filled by Parse. The field initializers are the values used when a switch is
    /// absent or its value is rejected; for example ThumbWidth stays 512 when /TW:2500 is given.
    /// </summary>
    class isparameters
    {
        public string CompanyLetter = "A";
        /// <summary>
        /// ThumbWidth and LargeWidth are replaced only by /TW and /LW values strictly inside their
        /// ranges, and Quality only by /Q values from 20 to 100 inclusive.
        /// </summary>
        public int ThumbWidth = 512, LargeWidth = 1024, Quality = 80;
        public string ScanFolder = "";
        public string CustomerID = "";
        /// <summary>
        /// Taken verbatim from /PN, without trimming or validation.
        /// </summary>
        public string PictureNumber = "#";
        /// <summary>
        /// /H and /HM keep only the exact strings MD5, SH1, SHA256 or SHA512. The comparison is
        /// case-sensitive, so /H:sha256 falls back to MD5.
        /// </summary>
        public string HashMethod = "MD5";
        public bool cmwebintegrated = false;
        /// <summary>
        /// Empty unless /CMWEB was seen, so callers can concatenate it without a check.
        /// </summary>
        public string cmwebprefix { 
            get 
            { 
                return cmwebintegrated ? "CMWEB" : "";
            } 
        }
        public string ParticipantCode = "";
        public bool ScanImages = false;
        public bool LoadImages = false;
        public bool ArtworkScanner = false;
        /// <summary>
        /// Stays null until /ATT or a /UA value other than N, X or Y supplies a name. Parse fails
        /// if attribute lookup is on while this is still null or empty.
        /// </summary>
        public string Attribute = null;
        public bool UseHashChecks = false;
        public bool NoHashBuild = false;
        public bool ExtractImages = false;
        public bool ExtractImagesAll = false;
        public bool forcenumber = false;
        public bool forceupdate = false;
        public bool AllowPrefixScanning = false;
        public bool AllowMapping = false;
        public bool EnableStoredHash = false;
        /// <summary>
        /// AllowBarCode, UseSourceRef and UseBookNum start as Yes, so a scan uses them unless an N
        /// value turns them off. The other lookups start as No.
        /// </summary>
        public YesNoEx AllowBarCode = YesNoEx.Yes;
        public YesNoEx AllowBarCode2 = YesNoEx.No;
        public YesNoEx UseSourceRef = YesNoEx.Yes;
        public YesNoEx UseBookNum = YesNoEx.Yes;
        public YesNoEx UseAttribute = YesNoEx.No;
        public YesNoEx UseParticipant = YesNoEx.No;
        public bool UpsizeImage = false;

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Parse command line parameters
        /// </summary>
        /// <param name="args"></param>
        /// <returns>false if the app should exit after</returns>
        public bool Parse(string[] args)
        {
            // Counts Exclusive choices. Each X value adds one, and so does every /PA that has a
            // value. More than one, after the adjustment below the loop, fails the parse.
            int exclusiveparams = 0;
            foreach (var param in args)
            {
                // Splits at the first colon only, so a value may itself contain colons:
                // /S:C:\Images gives "/S" and "C:\Images". A switch without a colon yields a
                // one-element array, which is why every value read checks psplit.Length first.
                var psplit = param.Split(new[] { ':' }, 2);
                // Switch names are matched case-insensitively. Arguments that match no case are
                // ignored without any message.
                switch (psplit[0].ToUpper())
                {
                    case "/CMWEB":
                        // The NLog variables are changed on the live configuration.
                        // ReconfigExistingLoggers is called afterwards so that loggers already
                        // created, including the static ones in these classes, re-apply it. An
                        // unlisted value, or no value at all, gives Warn.
                        this.cmwebintegrated = true;
                        LogManager.Configuration.Variables["cmwebintegrated"] = "CMWEB";
                        if (psplit.Length > 1)
                        {
                            switch (psplit[1].ToUpper())
                            {
                                case "OFF": LogManager.Configuration.Variables["consoleloglevel"] = "Info"; break;
                                case "INFO": LogManager.Configuration.Variables["consoleloglevel"] = "Info"; break;
                                case "TRACE": LogManager.Configuration.Variables["consoleloglevel"] = "Trace"; break;
                                case "DEBUG": LogManager.Configuration.Variables["consoleloglevel"] = "Debug"; break;
                                case "WARN": LogManager.Configuration.Variables["consoleloglevel"] = "Warn"; break;
                                case "ERROR": LogManager.Configuration.Variables["consoleloglevel"] = "Error"; break;
                                case "FATAL": LogManager.Configuration.Variables["consoleloglevel"] = "Fatal"; break;
                                default: LogManager.Configuration.Variables["consoleloglevel"] = "Warn"; break;

                            }
                        }
                        else
                        {
                            LogManager.Configuration.Variables["consoleloglevel"] = "Warn";
                        }
                        LogManager.ReconfigExistingLoggers();
                        break;
                    case "/?":
                        // Returns at once, so switches after /? are never parsed, while those
                        // before it have already taken effect.
                        ShowHelp();
                        return false;

                    case "/A":
                        if (psplit.Length > 1)
                        {
                            // The path is trimmed. A missing file stops the program; otherwise the
                            // settings are loaded immediately, before any following switch is
                            // processed.
                            string appdatafile = psplit[1].Trim();
                            if (!System.IO.File.Exists(appdatafile))
                            {
                                logger.Info("App Data File " + appdatafile + " does not exist");
                                return false;
                            }

                            logger.Info("Using App Data File " + appdatafile);
                            CardManager.CMConfiguration.CMConnection.InitAppSettings(appdatafile);
                        }
                        break;

                    case "/D":
                    // /D and /C are synonyms. The letter is upper-cased and trimmed, and an empty
                    // value is reset to A after the loop.
                    case "/C":
                        if (psplit.Length > 1)
                            CompanyLetter = psplit[1].ToUpper().Trim();
                        break;
                    case "/USEATTRIBUTE":
                    case "/UA":
                        if (psplit.Length > 1)
                        {
                            // The value is upper-cased only for matching. Anything other than N, X
                            // or Y is kept as an attribute name in its original case, so
                            // /UA:Colour sets Yes and Attribute "Colour".
                            switch (psplit[1].ToUpper())
                            {
                                case "N":
                                    this.UseAttribute = YesNoEx.No;
                                    break;
                                case "X":
                                    this.UseAttribute = YesNoEx.Exclusive;
                                    exclusiveparams++;
                                    break;
                                case "Y":
                                    this.UseAttribute = YesNoEx.Yes;
                                    break;
                                default:
                                    this.UseAttribute = YesNoEx.Yes;
                                    Attribute = psplit[1].Trim();
                                    break;
                            }
                        }
                        else this.UseAttribute = YesNoEx.Yes;
                        break;
                    case "/ATTRIBUTE":
                    case "/ATT":
                        if (psplit.Length > 1)
                        {
                            // Promotes only No to Yes, so an earlier /UA:X stays Exclusive.
                            if (this.UseAttribute == YesNoEx.No) this.UseAttribute = YesNoEx.Yes;
                            Attribute = psplit[1].Trim();
                        }
                        break;
                    case "/USESOURCEREF":
                    case "/US":
                        if (psplit.Length > 1)
                        {
                            // Any value other than N or X, including an unrecognised one, means
                            // Yes. /UB, /BARCODE, /BARCODE2 and /UP follow the same pattern.
                            switch (psplit[1].ToUpper())
                            {
                                case "N":
                                    this.UseSourceRef = YesNoEx.No;
                                    break;
                                case "X":
                                    this.UseSourceRef = YesNoEx.Exclusive;
                                    exclusiveparams++;
                                    break;
                                default:
                                    this.UseSourceRef = YesNoEx.Yes;
                                    break;
                            }
                        }
                        else this.UseSourceRef = YesNoEx.Yes;
                        break;
                    case "/UB":
                    case "/USEBOOKNUM":
                        if (psplit.Length > 1)
                        {
                            switch (psplit[1].ToUpper())
                            {
                                case "N":
                                    this.UseBookNum = YesNoEx.No;
                                    break;
                                case "X":
                                    this.UseBookNum = YesNoEx.Exclusive;
                                    exclusiveparams++;
                                    break;
                                default:
                                    this.UseBookNum = YesNoEx.Yes;
                                    break;
                            }
                        }
                        else this.UseBookNum = YesNoEx.Yes;
                        break;
                    case "/BARCODE":
                        if (psplit.Length > 1)
                        {
                            switch (psplit[1].ToUpper())
                            {
                                case "N":
                                    this.AllowBarCode = YesNoEx.No;
                                    break;
                                case "X":
                                    this.AllowBarCode = YesNoEx.Exclusive;
                                    exclusiveparams++;
                                    break;
                                default:
                                    this.AllowBarCode = YesNoEx.Yes;
                                    break;
                            }
                        }
                        else this.AllowBarCode = YesNoEx.Yes;
                        break;
                    case "/BARCODE2":
                        if (psplit.Length > 1)
                        {
                            switch (psplit[1].ToUpper())
                            {
                                case "N":
                                    this.AllowBarCode2 = YesNoEx.No;
                                    break;
                                case "X":
                                    this.AllowBarCode2 = YesNoEx.Exclusive;
                                    exclusiveparams++;
                                    break;
                                default:
                                    this.AllowBarCode2 = YesNoEx.Yes;
                                    break;
                            }
                        }
                        else this.AllowBarCode2 = YesNoEx.Yes;
                        break;
                    case "/AP":
                    case "/ALLOWPREFIX":
                        // These flag switches take no value; anything after a colon is ignored,
                        // and they can only turn their option on.
                        AllowPrefixScanning = true;
                        break;
                    case "/ALLOWMAPPING":
                    case "/AM":
                        AllowMapping = true;
                        break;
                    case "/NH":
                    case "/NOHASH":
                        NoHashBuild = true;
                        break;
                    case "/FSH":
                    case "/FILESTOREHASH":
                        EnableStoredHash = true;
                        break;
                    case "/UPSIZE":
                        UpsizeImage = true;
                        break;
                    case "/H":
                    case "/HASHCHECK":
                        {
                            // /H both enables hash checking and sets the method, while /HM sets
                            // only HashMethod. A missing value gives MD5.
                            UseHashChecks = true;
                            string method = (psplit.Length > 1) ? psplit[1] : "MD5";
                            if (method == "MD5" || method == "SH1" || method == "SHA256" || method == "SHA512")
                                HashMethod = method;
                            else
                                HashMethod = "MD5";
                        }
                        break;
                    case "/HM":
                    case "/HASHMETHOD":
                        {
                            string method = (psplit.Length > 1) ? psplit[1] : "MD5";
                            if (method == "MD5" || method == "SH1" || method == "SHA256" || method == "SHA512")
                                HashMethod = method;
                            else
                                HashMethod = "MD5";
                        }
                        break;
                    case "/TW":
                        if (psplit.Length > 1)
                        {
                            string tw = psplit[1];
                            int ts;
                            // TryParse and the range test must both pass. /TW:abc or /TW:2500
                            // leaves the previous value, while /TW:600 sets 600. The bounds are
                            // exclusive, so accepted values run from 26 to 2499.
                            if (int.TryParse(tw, out ts) && ts > 25 && ts < 2500)
                                ThumbWidth = ts;
                        }
                        break;
                    case "/LW":
                        if (psplit.Length > 1)
                        {
                            string lw = psplit[1];
                            int lws;
                            // The bounds are exclusive, so accepted values run from 26 to 31999;
                            // anything else keeps the previous value.
                            if (int.TryParse(lw, out lws) && lws > 25 && lws < 32000)
                                LargeWidth = lws;
                        }
                        break;
                    case "/Q":
                        if (psplit.Length > 1)
                        {
                            string q = psplit[1];
                            int qs;
                            // The bounds are inclusive: 20 and 100 are accepted, while 19 or 101
                            // leaves Quality unchanged.
                            if (int.TryParse(q, out qs) && qs >= 20 && qs <= 100)
                                Quality = qs;
                        }
                        break;
                    case "/S":
                        if (psplit.Length > 1)
                        {
                            // /S, /ARTWORK, /X and /XA all write ScanFolder, so the last of them
                            // sets the folder. Without a value, these switches are ignored and set
                            // no mode.
                            ScanImages = true;
                            ScanFolder = psplit[1];
                        }
                        break;
                    case "/ARTWORK":
                        if (psplit.Length > 1)
                        {
                            this.ArtworkScanner = true;
                            ScanFolder = psplit[1];
                        }
                        break;
                    case "/L":
                        LoadImages = true;
                        // /L clears any folder set earlier, but a later /S, /ARTWORK, /X or /XA
                        // writes it again.
                        ScanFolder = null;
                        break;
                    case "/CUID":
                        if (psplit.Length > 1)
                            CustomerID = psplit[1];
                        break;
                    case "/PN":
                        if (psplit.Length > 1)
                            PictureNumber = psplit[1];
                        break;
                    case "/FORCENUMBER":
                        if (psplit.Length > 1)
                            forcenumber = psplit[1].ToUpper() == "Y";
                        break;
                    case "/FORCEUPDATE":
                        if (psplit.Length > 1)
                            forceupdate = psplit[1].ToUpper() == "Y";
                        break;

                    case "/X":
                        if (psplit.Length > 1)
                        {
                            ExtractImages = true;
                            // /X resets ExtractImagesAll, so a later /X overrides an earlier /XA.
                            ExtractImagesAll = false;
                            ScanFolder = psplit[1];
                        }
                        break;
                    case "/XA":
                        if (psplit.Length > 1)
                        {
                            ExtractImages = true;
                            ExtractImagesAll = true;
                            ScanFolder = psplit[1];
                        }
                        break;

                    case "/PA":
                        if (psplit.Length > 1)
                        {
                            // Like /ATT, this promotes only No to Yes, which keeps an earlier
                            // /UP:X.
                            if (this.UseParticipant == YesNoEx.No) this.UseParticipant = YesNoEx.Yes;
                            this.ParticipantCode = psplit[1];
                            // /PA counts toward the exclusive limit even when /UP is not X, so /PA
                            // cannot be combined with any X option other than /UP:X.
                            exclusiveparams++;
                        }
                        break;
                    case "/UP":
                        if (psplit.Length > 1)
                        {
                            // /UP:N given after /PA turns participant lookup off even though
                            // ParticipantCode stays set.
                            switch (psplit[1].ToUpper())
                            {
                                case "N":
                                    this.UseParticipant = YesNoEx.No;
                                    break;
                                case "X":
                                    this.UseParticipant = YesNoEx.Exclusive;
                                    exclusiveparams++;
                                    break;
                                default:
                                    this.UseParticipant = YesNoEx.Yes;
                                    break;
                            }
                        }
                        else this.UseParticipant = YesNoEx.Yes;
                        break;


                }
            }
            // Checked after the loop so the result does not depend on argument order. A repeated X
            // on the same switch also counts twice. /PA with /UP:X is one exclusive choice.
            if (this.UseParticipant == YesNoEx.Exclusive && !String.IsNullOrEmpty(ParticipantCode)) exclusiveparams--;
            // For example, /US:X /UB:X counts 2 and fails. /PA:AB /UP:X also counts 2, is reduced
            // to 1 above, and passes.
            if (exclusiveparams > 1)
            {
                logger.Error("Exclusive parameters can not be used together");
                return false;
            }
            // Reached when /UA:Y, /UA:X or a bare /UA is given without /ATT and without an
            // attribute name.
            if (this.UseAttribute != YesNoEx.No && String.IsNullOrEmpty(Attribute))
            {
                logger.Error("Attribute selectut no attribute specified");
                return false;
            }
            // /D: with an empty value produces an empty letter, which falls back to the default
            // here.
            if (CompanyLetter == "")
                CompanyLetter = "A";
            logger.Info("Loading Company " + CompanyLetter);
            logger.Info(String.Format("Thumbnail width set to {0}", ThumbWidth));
            logger.Info(String.Format("Large Image width set to {0}", LargeWidth));
            logger.Info(String.Format("Jpeg Image Quality set to {0}", Quality));
            logger.Info("Picture Number splitter " + PictureNumber);
            if (CustomerID != "")
                logger.Info("Customer Special UID " + CustomerID);

            // Checked after the general settings are logged, so a rejected run still shows them.
            // Only the scan and extract combination is rejected here.
            if (ExtractImages && ScanImages)
            {
                logger.Info("Can not specify Extract as well as scan");
                return false;
            }


            if (ArtworkScanner)
            {
                logger.Info("Artwork Scanner Mode " + ScanFolder);
            }
            // The lookup methods are listed only when /S was given; with /ARTWORK or /L they are
            // not logged, even if set.
            if (ScanImages)
            {
                logger.Info("Scanning " + ScanFolder);

                if (AllowMapping)
                    logger.Info("Character mapping on");
                if (AllowBarCode != YesNoEx.No)
                    logger.Info("Scanning by Barcode");
                if (AllowBarCode2 != YesNoEx.No)
                    logger.Info("Scanning by Barcode2");
                if (UseSourceRef != YesNoEx.No)
                    logger.Info("Scanning by Source Ref (Supplier Code)");
                if (UseBookNum != YesNoEx.No)
                    logger.Info("Scanning by Booking Number)");
                if (UseHashChecks)
                {
                    logger.Info("Using Hash Checking");
                }

                if (this.UseAttribute != YesNoEx.No)
                    logger.Info("Scanning by Attribute (" + Attribute + ")");

                if (AllowPrefixScanning)
                    logger.Info("Prefix Scanning On");

            }
            if (ExtractImages)
                logger.Info("Extracting " + ScanFolder);
            // /XA sets both flags, so it logs both extraction lines.
            if (ExtractImagesAll)
                logger.Info("Extracting All images");
            if (forcenumber)
                logger.Info("Force Picture Numbers");

            // True tells the caller to go on and run the selected mode.
            return true;
        }

        /// <summary>
        /// Writes the switch summary through the logger at Info level, so it appears wherever the
        /// NLog configuration sends Info messages. The text is fixed and is not built from the
        /// parsing code above.
        /// </summary>
        void ShowHelp()
        {
            logger.Info("");
            logger.Info("Image only updated if last mod date of image is older that ImageDate store");
            logger.Info("");
            logger.Info("Parameters:");
            logger.Info("    /D:x Use CM Company letter x");
            logger.Info("    /A Use App settings from XML");

            logger.Info("    /ARTWORK:x Folder to scan x, multiple folders can be used if separated by |");
            logger.Info("    /S:x Folder to scan x, multiple folders can be used if separated by |");
            logger.Info("    /X:x Folder to scan x Extract (recover) Images From the Database");
            logger.Info("    /XA:x Folder to scan x Extract (recover) Images From the Database (Both low and high res saved separately");
            logger.Info("    /TW:xxxx Set Thumbnail width to xxxx (between 25 and 2500) default 500");
            logger.Info("    /LW:xxxx Set Large Image width to xxxx (between 25 and 3000) default 1024");
            logger.Info("    /AP or /AllowPrefix. Match if the design code is the start of the image name, Designs must be at least 5 characters");
            logger.Info("    /AM or /AllowMapping. Maps _ to / and - to / if no match with out the change");
            logger.Info("    /PN:x Picture number separator default is #, multiple characters can be supplied if there is a mix of extensions");
            logger.Info("    /US:<Y|N|X> or /UseSourceRef:<Y|N|X> Allow scanning via the source (supplier) reference code. Y for yes, N for no(default), X for Exclusively");
            logger.Info("    /UB:<Y|N|X> or /USEBOOKNUM:<Y|N|X> Allow scanning via the booking number. Y for yes, N for no(default), X for Exclusively");
            logger.Info("    /UA:<Y|N|X|Attribute> or /USEATTRIBUTE:<Y|N|X|Attribute> Allow scanning via an attribute name. Y for yes, N for no(default), X for Exclusively or an Attribute name which defaults to Y");
            logger.Info("    /ATT:<Attribute> or /ATTRIBUTE:<Y|N|X> Sets the attribute to use if Use Attribute parameter is Y|N|X ");
            logger.Info("    /PA:<participantcode> Sets the participant code prefix to use when looking up designs in the database. If set only this prefix is used");
            logger.Info("    /UP:<N|X|Y> Sets how participant prefix is used. N for not used, Y as an initial check, X Used Exclusively (ie must exist in database with the prefix");
            logger.Info("    /BARCODE:<Y|N|X> Allow scanning via the bar code. Y for yes, N for no(default), X for Exclusively");
            logger.Info("    /BARCODE2:<Y|N|X> Allow scanning via the bar code 2. Y for yes, N for no(default), X for Exclusively");
            logger.Info("    /FORCENUMBER:<Y/N> Force number sufixes starting at 1 with #1, #2, #3 etc");
            logger.Info("    /FORCEUPDATE:<Y/N> Force update of all images");
            logger.Info("    /CUID:xxxxxx where xxxxxx is a customer specific code");
            logger.Info("    /Q:x set Jpeg quality to x (between 20 and 100) defaults to 80");
            logger.Info("    /NH or /NOHASH No Hash Checking");
            logger.Info("    /H:format or /HASHCHECK:format Hashing format (MD5, SH1, SHA256, SHA512) default is MD5");
            logger.Info("    /UPSIZE reload the image if the size stored is lower than the new process size");
            logger.Info("    /FSH or /FILESTOREHASH Enabling storing hash in the image file properties (Experimental)");
            logger.Info("");
            logger.Info("Folder Tree Contents can be skipped by adding the file .noimagefolderscan");
            logger.Info("Folder Contents can be skipped by adding the file .noimagefilescan");

        }
    }



}

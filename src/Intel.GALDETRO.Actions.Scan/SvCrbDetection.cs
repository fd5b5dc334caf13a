/*
 * Works out which SV CRB board is attached and returns its device ID. The first step looks in
 * system.ini for any board device ID listed in the modules database. Only when none is found does
 * it match board ID templates against a board name taken from a USB FRU device, or read from
 * hardware through MDBReaderWriter. Hardware reads are cached for the length of one call, keyed by
 * where they were read from. When a board matches and its device ID is longer than four
 * characters, its subcards are scanned, and some VRM12.5 subcards first get their FRU EEPROM
 * enabled or reprogrammed.
 */
using System;
using System.Runtime.InteropServices;
using System .Collections ;
using System .Collections .Generic ;
using stlibs;
using tutilities;
using Intel.GALDETRO.Services.Smbus;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Hardware.Fru;
using Intel.GALDETRO.Common.Templates;
using Intel.GALDETRO.Wrappers.PLXSdkWrapper;
using Intel.GALDETRO.DataBase.Mdb;
using Intel.GALDETRO.Formats.Ini;
using Intel.GALDETRO.Formats.Fru;

namespace Intel.GALDETRO.Actions.Scan
{
	/// <summary>
	/// For Sv CRB Only: this code is required to be Light weight quick response
	/// </summary>

    public class SvCrbDetection: IBoardDetection
    {
        /// <summary>
        /// Passed on to MDBReaderWriter, ReadTemplate1 and ScanPciInterfaceControl, and receives
        /// the wtdebug and wtwarning calls below.
        /// </summary>
        stlibs.stlibs  m;
        /// <summary>
        /// Stays null when the single-argument constructor is used; it is handed on to
        /// MDBReaderWriter, the PCI scan interface and VrmFix.
        /// </summary>
        IHostInterface hif;
      

        public SvCrbDetection(stlibs.stlibs  m)
        {
            this.m=m;
        }
        /// <summary>
        /// In this constructor type hif - host interface will be passed to SvCrbDetection object
        /// </summary>
        /// <param name="hif">Host interface</param>
        /// <param name="m">stlibs log/recording object</param>
        public SvCrbDetection(IHostInterface hif, stlibs.stlibs  m)
            : this(m)
        {
            this.hif = hif;
        }
     

      
       /// <summary>
       /// Top level function
       /// </summary>
       /// <returns>None "NA" value in case of success, error string otherwise</returns>
       public string SvCrbRecognitionStartProcess()
        {
            // A null argument leaves args null, so the fallback path loads the boardid templates
            // of every module rather than of named platforms.
            return SvCrbRecognitionStartProcess(null);
        }
        /// <summary>
        /// The system.ini lookup comes first; the template and FRU matching runs only when it finds
        /// nothing. The args are platform names that limit which boardid templates are tried.
        /// </summary>
        private string SvCrbRecognitionStartProcess(params object[] args)
        {
            string boardType = string.Empty;
          
            try
            {

                boardType = SvBoardDetection();
                // An empty result means none of the database's board device IDs appear in
                // system.ini.
                if (boardType == string.Empty)
                {
                     //Find SV board, and and Board Design Part Number to make sure it is known, supported board
                     //The purpose of this is to idntify, that recognised FRU EEprom is corresponding to current physical board
                    return FoundSVboardAndGetDeviceID(args);
                     
                    
                }
                return boardType ;
              
             }
            catch (Exception ex)
            {
               throw ex ;
                
 
            }
          
        }




       /// <summary>
       /// Returns true when actualPattern exactly equals (case-sensitive) the comments field of any
       /// template in any of the boards' template lists. Each list element must be a
       /// List&lt;Template1&gt;, or the cast throws. Empty lists are skipped.
       /// </summary>
       private bool IsExistInActualPatternList(string actualPattern, List<object>  lisOfBoards)
        {
            List<Template1>  tmpl = null;
            for (int i = 0; i < lisOfBoards.Count; i++)
            {

                  tmpl=  (List<Template1>)lisOfBoards[i] ;
                  if (tmpl.Count != 0)
                  {
                      for (int j = 0; j < tmpl.Count; j++)
                      {
                          if (actualPattern == tmpl[j].comments)
                          {
                              
                              return true;
                          }
                      }
              

                  }
              
            }
            return false;
        }

        /// <summary>
        /// Caches a value read from hardware under a key built from the template's access type,
        /// spare1 and function fields. Nothing is stored when the template or dictionary is null,
        /// or when spare1 or access_type is empty.
        /// </summary>
        private void PushBoardDesignator(IDictionary<string, string > readBordIdHash, Template1  tmpl, string  readValue)
        {

            string  hashKey = string .Empty ;
            if (tmpl == null || readBordIdHash == null)
            {
                return; 
            }
             
            if (string.IsNullOrEmpty(tmpl.spare1) || string.IsNullOrEmpty(tmpl.access_type))
            {
                return;
            }
            // Lower-casing, trimming and passing through Converter.Remove0x lets templates that
            // spell the same location differently share one cache entry.
            hashKey = (tmpl.access_type.ToLower().Trim() + (tutilities.Converter.Remove0x(tmpl.spare1.Trim()).ToLower() + tutilities.Converter.Remove0x(tmpl.function.Trim()).ToLower()));  
            // The first value stored for a key is kept; later reads for the same key never replace
            // it.
            if (!readBordIdHash.ContainsKey(hashKey))
            {
                readBordIdHash.Add(hashKey, readValue);
            }

            
        }

        /// <summary>
        /// Builds the same key as PushBoardDesignator and returns the cached value, or an empty
        /// string on a miss or a null argument.
        /// </summary>
        private string GetBoardDesignatorFromHash(IDictionary<string, string> readBordIdHash, Template1 tmpl)
        {

            string hashKey = string.Empty;
            if (tmpl == null || readBordIdHash == null)
            {
                return string .Empty;
            }

            hashKey = (tmpl.access_type.ToLower().Trim() + (tutilities.Converter.Remove0x(tmpl.spare1.Trim()).ToLower() + tutilities.Converter.Remove0x(tmpl.function.Trim()).ToLower()));
            // A cached empty string cannot be told apart from a miss, so the caller reads the
            // hardware again for that key.
            if (readBordIdHash.ContainsKey(hashKey))
            {
                return readBordIdHash[hashKey];
            }
            else
            {
                return string .Empty ;
            }


        }


        /// <summary>
        /// Reads the board info area through FruUsb and returns the text of its "Board Product
        /// Name" field. It returns an empty string when that field is absent or any exception is
        /// raised, which the caller treats as "no designator yet".
        /// </summary>
        private string ReadfromDiskOnKey()
        {

            string boardDesignation = string.Empty;
            IFruEEprom ee = null;
            List<FruRetType> fru_data = null;
         
            try
            {
                 ee = new FruUsb();
                 fru_data = ee.ReadBoarInfoArea();
                foreach (FruRetType i in fru_data)
                {
                    
                        if (i.FieldName == "Board Product Name")
                        {
                            boardDesignation = i.Sstring;
                            break;
                        }
                    
                }
                return boardDesignation;
             }
             catch 
              {
                   return string.Empty;
              } 

        }



        /// <summary>
        /// Matches boardid template lists against the board's designator string and returns the
        /// device ID of the first list whose conditions all hold, or an empty string if none does.
        /// Each template pairs an expected pattern (comments) with logicCondition: "True" means the
        /// designator must equal the pattern, "False" means it must differ. Before returning a
        /// match, subcards named by the device ID are prepared and scanned.
        /// </summary>
        private string FoundSVboardAndGetDeviceID(params object[] args)
        {
           
            int index = 0;
             string boardDesignator = "NR";
            string comment = string .Empty ;
            MDBReaderWriter mdbrw = null;
            List<object>  lisOfBoard = null ;
            List<Template1>  tmpl_l1 = null;
            bool[] condition = null;

            // This cache lives for one call only, so each detection rereads the hardware once per
            // distinct location.
            IDictionary<string, string> boardIdHash = new Dictionary<string, string>();
       
     
            try
            {
                mdbrw = new MDBReaderWriter(hif, m);
              
                // With platform names given, one template list is loaded per name in argument
                // order. Otherwise all modules' boardid template lists are loaded, and each
                // element must be a List<Template1> for the casts below.
                if (args != null && args.Length > 0)
                {
                        lisOfBoard = new List<object>();
                        // Convert.ToString lets callers pass any object as a platform name; each
                        // name is looked up exactly as converted.
                        string[] platform = Array.ConvertAll(args, Convert.ToString);
                        for (index = 0; index < platform.Length; index++)
                        {
                            tmpl_l1 = ModulesDBMaster.GetTemplates1(platform[index], "boardid", PathNames.ModulsDB);
                            lisOfBoard.Add (tmpl_l1 );
                        }
              
                 }
                else
                    lisOfBoard = ModulesDBMaster .GetAllModulesTemplates1("boardid", PathNames.ModulsDB);


                // The USB FRU name is tried first; when it is empty, the first template below
                // reads the designator from hardware instead.
                boardDesignator = ReadfromDiskOnKey();
                
                    // Lists are tried in order and the first one that passes is returned, so
                    // earlier lists win over later ones.
                    for (int i = 0; i < lisOfBoard.Count; i++)
                    {
                             tmpl_l1 = (List<Template1 >)lisOfBoard[i];
                        
                        
                                if (tmpl_l1.Count != 0 )
                                {
                                    // One entry per template, indexed the same way as tmpl_l1.
                                    condition = new bool[tmpl_l1.Count];
                                    for (index = 0; index < tmpl_l1.Count ; index++)
                                    {
                                        // Templates whose comments field is "NA" are not
                                        // evaluated.
                                        if (tmpl_l1[index].comments !="NA")
                                        {
                                            
                                            // bool.Parse accepts only "True" or "False" (any case,
                                            // surrounding whitespace allowed) and throws
                                            // otherwise. The exception is rethrown by the outer
                                            // catch.
                                            condition[index] = bool.Parse (tmpl_l1[index].logicCondition );
                                            comment = tmpl_l1[index].comments ;
                                            // With no usable designator yet, the value is taken
                                            // from the cache or read through this template's
                                            // access path and cached. Once set, it carries over to
                                            // later templates and lists.
                                            if (string.IsNullOrEmpty(boardDesignator) || boardDesignator == "NR" || boardDesignator == "NA")
                                            {
                                                boardDesignator = GetBoardDesignatorFromHash(boardIdHash, tmpl_l1[index]);
                                                if (boardDesignator == string.Empty)
                                                {
                                                    boardDesignator = mdbrw.ReadTemplate1(tmpl_l1[index], m, null);
                                                    PushBoardDesignator(boardIdHash, tmpl_l1[index], boardDesignator);
                                                }
                                            }
                                            else
                                            {
                                              // A designator that matches no expected pattern
                                              // anywhere is taken as not identifying any board. It
                                              // is replaced by a value from the cache or from
                                              // hardware at this template's location.
                                              if(!IsExistInActualPatternList(boardDesignator, lisOfBoard))
                                                {

                                                        boardDesignator = GetBoardDesignatorFromHash(boardIdHash, tmpl_l1[index]);
                                                        if (boardDesignator == string.Empty)
                                                        {
                                                            boardDesignator = mdbrw.ReadTemplate1(tmpl_l1[index], m, null);
                                                            PushBoardDesignator(boardIdHash, tmpl_l1[index], boardDesignator);

                                                        }

                                                }


                                            }

                                           
                                            m.wtdebug("Expected pattern: {0} , Actual: Pattern {1}...", comment , boardDesignator); 
                                            // The parsed condition is kept on a match and inverted
                                            // on a mismatch. For example, with comments "ABC" and
                                            // designator "ABC", "True" stays true and "False"
                                            // stays false. With designator "XYZ", "True" becomes
                                            // false and "False" becomes true.
                                            if (boardDesignator == comment)
                                            {
                                                if (condition[index])
                                                {
                                                    condition[index] = true;
                                                }
                                                else
                                                    condition[index] = false;


                                            }
                                            else
                                            {
                                             if (condition[index])
                                             {
                                                 condition[index] =false;
                                             }
                                             else
                                                 condition[index] = true; 
                                            }

                                      }




                                    }

                                    //Check if all conditions.
                                    for (index = 0; index < condition.Length; index++)
                                        if (!condition[index])
                                            break;
                                    IScanPci sc = null;
                                    // The loop above stops at the first false entry, so index
                                    // reaches condition.Length only when every entry is true.
                                    if (index == condition.Length)
                                    {
                                      
                                            //sucess
                                        if (tmpl_l1[0].devid.Length > 4)
                                        {
                                            // Only device IDs longer than four characters get a
                                            // subcard scan; shorter ones are returned directly.
                                            List<Template1> lst = new List<Template1>();
                                            // The final false argument is passed as shown to the
                                            // scan interface factory.
                                            sc = ScanPciInterfaceControl.GetScanPciInterface(PathNames.SystemINI, PathNames.ModulsDB, hif, m, false);
                                            // Subcard templates are looked up by the matched
                                            // board's device ID. Each one's spare6 code decides
                                            // which VRM EEPROM step runs before the scan.
                                            lst = ModulesDBMaster.GetTemplates1(tmpl_l1[0].devid, "subcard", PathNames.ModulsDB);
                                            for (int a = 0; a<lst.Count ;a++)
                                            {
                                                // For code 918100 the card's FRU EEPROM is
                                                // reprogrammed from Fru_mbl.dat. A failure is only
                                                // logged as a warning, so the subcard scan still
                                                // runs.
                                                if (lst[a].spare6=="918100")
                                                {

                                                    VrmFix vfx = new VrmFix(hif); 
                                                   
                                                    try
                                                    {
                                                        vfx.VRM12_5FruFixBB("Fru_mbl.dat");
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        m.wtwarning(ex.Message);
                                                        
                                                    }
                                                }
                                                // These codes only clear the enable bit for the
                                                // client FRU EEPROM. Failures are logged and do not
                                                // stop the loop.
                                                if (lst[a].spare6 == "918101" || lst[a].spare6 == "918103" || lst[a].spare6 == "918113" || lst[a].spare6 == "918114")
                                                {
                                                    try
                                                    {
                                                        VrmFix vfx = new VrmFix(hif);

                                                        vfx.EnableVRM12_5ClientforHswUltFruEEprom (hif );
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        m.wtwarning(ex.Message);
                                                    }
                                                
                                                }
                                               

                                            }

                                           
                                            sc.ScanSubCards (lst );
                                           
                                        }
                                        // The device ID comes from the first template of the
                                        // matching list, whether or not a subcard scan ran.
                                        return (tmpl_l1[0].devid );
                                        
                                        
                                    }


                                 
                                }





                    }

             }
            catch(Exception ex)
            {
                throw ex ;

            }
           // Reached when no list had all its conditions true.
           return string.Empty;
            
        }



        /// <summary>
        /// Returns the first device ID, in database order, that system.ini reports as present, or
        /// an empty string if none is.
        /// </summary>
        private string SvBoardDetection()
        {
         
            try
            {
                // Throws when system.ini is missing, so detection cannot reach the template
                // fallback without that file.
                if (!SytemINIoperations.IsSystemIniFileExist())
                {
                    throw new Exception("Can not find system.ini file under root directory! Check hardware connectivity and try again...");

                }

                List <string > lstIDs = ModulesDBMaster .GetDevicesIDofBoards(PathNames.ModulsDB);
                for (int i = 0; i < lstIDs.Count; i++)
                {
                    if (SytemINIoperations.IsDeviceExist(lstIDs[i]))
                    {
                        return lstIDs[i];
                        
                    }
            }
                return string.Empty;
            }
            catch (Exception ex)
            {
               throw ex ;
                
 
            }
          
        }


 
        /// <summary>
        /// The interface entry point; args are forwarded as platform names to limit which boardid
        /// templates are tried.
        /// </summary>
        public string DetectBoard(params object [] args)
        {
            return SvCrbRecognitionStartProcess (args );
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Intel.GALDETRO.Actions.Scan;
using Intel.GALDETRO.Common.Templates;
using tutilities;

namespace Intel.GALDETRO.DataBase.Mdb
{
    /// <summary>
    /// Queries of the modules database (ModulsDB.xml): one module element for each device,
    /// holding the template elements of its sub cards ("subcard") and of its board recognition ("boardid")
    /// </summary>
    public static class ModulesDBMaster
    {
        /// <summary>
        /// Returns the header of a device's module
        /// </summary>
        /// <param name="deviceId">device ID</param>
        /// <param name="modulesDB">the modules database</param>
        /// <returns>the header, null when there is no such module</returns>
        public static DevClass GetDeviceHeader(string deviceId, XmlDocument modulesDB)
        {
            XmlElement module = FindModule(deviceId, null, modulesDB);
            if (module == null)
            {
                return null;
            }
            DevClass header = new DevClass();
            header.Dev_name = module.GetAttribute(Names.DevName);
            return header;
        }

        /// <summary>
        /// Returns the templates of a type of a device's module
        /// </summary>
        /// <param name="deviceId">device ID</param>
        /// <param name="type">template type, such as "subcard"</param>
        /// <param name="modulesDB">the modules database</param>
        /// <returns>the templates, empty when none</returns>
        public static List<Template1> GetTemplates1(string deviceId, string type, XmlDocument modulesDB)
        {
            return GetTemplates1(FindModule(deviceId, null, modulesDB), type);
        }

        /// <summary>
        /// Returns the templates of a type of a device's module
        /// </summary>
        /// <param name="deviceId">device ID</param>
        /// <param name="type">template type, such as "subcard"</param>
        /// <param name="pathToModulesDB">path to the modules database</param>
        /// <returns>the templates, empty when none</returns>
        public static List<Template1> GetTemplates1(string deviceId, string type, string pathToModulesDB)
        {
            return GetTemplates1(deviceId, type, Load(pathToModulesDB));
        }

        /// <summary>
        /// Returns the templates of a type of every module that has some
        /// </summary>
        /// <param name="type">template type, such as "boardid"</param>
        /// <param name="pathToModulesDB">path to the modules database</param>
        /// <returns>one List&lt;Template1&gt; for each module</returns>
        public static List<object> GetAllModulesTemplates1(string type, string pathToModulesDB)
        {
            List<object> allTemplates = new List<object>();
            foreach (XmlElement module in Load(pathToModulesDB).SelectNodes("//module"))
            {
                List<Template1> templates = GetTemplates1(module, type);
                if (templates.Count > 0)
                {
                    allTemplates.Add(templates);
                }
            }
            return allTemplates;
        }

        /// <summary>
        /// Returns the device IDs of the boards: the modules holding "boardid" templates
        /// </summary>
        /// <param name="pathToModulesDB">path to the modules database</param>
        public static List<string> GetDevicesIDofBoards(string pathToModulesDB)
        {
            List<string> boardIds = new List<string>();
            foreach (object templates in GetAllModulesTemplates1("boardid", pathToModulesDB))
            {
                boardIds.Add(((List<Template1>)templates)[0].devid);
            }
            return boardIds;
        }

        /// <summary>
        /// Returns the name of a module
        /// </summary>
        /// <param name="deviceId">device ID</param>
        /// <param name="vendorId">vendor ID</param>
        /// <param name="pathToModulesDB">path to the modules database</param>
        /// <returns>the name, empty when there is no such module</returns>
        public static string GetModuleName(string deviceId, string vendorId, string pathToModulesDB)
        {
            XmlElement module = FindModule(deviceId, vendorId, Load(pathToModulesDB));
            return module == null ? string.Empty : module.GetAttribute(Names.DevName);
        }

        /// <summary>
        /// Compares two device IDs as hex numbers, without 0x and regardless of case
        /// </summary>
        internal static bool IsSameDeviceId(string first, string second)
        {
            ulong firstValue, secondValue;
            first = Converter.Remove0x(first);
            second = Converter.Remove0x(second);
            if (ulong.TryParse(first, NumberStyles.HexNumber, null, out firstValue) &&
                ulong.TryParse(second, NumberStyles.HexNumber, null, out secondValue))
            {
                return firstValue == secondValue;
            }
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }

        private static XmlDocument Load(string pathToModulesDB)
        {
            XmlDocument modulesDB = new XmlDocument();
            modulesDB.Load(pathToModulesDB);
            return modulesDB;
        }

        private static XmlElement FindModule(string deviceId, string vendorId, XmlDocument modulesDB)
        {
            foreach (XmlElement module in modulesDB.SelectNodes("//module"))
            {
                if (IsSameDeviceId(module.GetAttribute("devid"), deviceId) &&
                    (vendorId == null || IsSameDeviceId(module.GetAttribute("vendorid"), vendorId)))
                {
                    return module;
                }
            }
            return null;
        }

        private static List<Template1> GetTemplates1(XmlElement module, string type)
        {
            List<Template1> templates = new List<Template1>();
            if (module == null)
            {
                return templates;
            }
            foreach (XmlElement element in module.SelectNodes("template[@type='" + type + "']"))
            {
                Template1 template = new Template1();
                foreach (System.Reflection.FieldInfo field in typeof(Template1).GetFields())
                {
                    field.SetValue(template, element.GetAttribute(field.Name));
                }
                template.devid = module.GetAttribute("devid");
                templates.Add(template);
            }
            return templates;
        }
    }
}

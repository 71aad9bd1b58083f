/*
 * Serves key/value strings read from the add elements of sqlconfig.xml, in the sqlconfig folder
 * under the application base directory. GetValue reads through GetSqlConfig, which loads the file
 * once under a lock and afterwards returns the cached dictionary. The static constructor starts a
 * watcher on that folder. Any write to an .xml file there reloads the whole file into a new
 * dictionary that replaces the cached one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace lorvovel.MobileServer.MySql
{
    public class SqlConfigManager
    {
        static log4net.ILog logwriter = log4net.LogManager.GetLogger("SqlConfigManager");
        /// <summary>
        /// The FileSystemWatcher built in the static constructor requires this folder to exist.
        /// </summary>
        private static string datasavepath = AppDomain.CurrentDomain.BaseDirectory + "sqlconfig";
        private static string sqlconfigfileName = Path.Combine(datasavepath, "sqlconfig.xml");
        /// <summary>
        /// Cache shared by GetValue and the watcher; an empty dictionary means nothing has been
        /// loaded yet.
        /// </summary>
        private static Dictionary<string, string> sqlconfig = new Dictionary<string, string>();
        private static FileSystemWatcher watcher = null;
        private static object lockObject = new object();
        static SqlConfigManager()
        {
            if (watcher == null)
            {
                // Watches every .xml file in the folder, not only sqlconfig.xml, but the handler
                // always reloads sqlconfig.xml.
                watcher = new FileSystemWatcher(datasavepath,"*.xml");
                watcher.IncludeSubdirectories = false;
                watcher.NotifyFilter = NotifyFilters.LastWrite;
                watcher.Changed += watcher_Changed;

                watcher.EnableRaisingEvents = true;
            }

        }
        static void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Ignores events raised by any other watcher.
            if (!watcher.Equals(sender))
            {
                return;
            }
            try
            {
                Dictionary<string, string> dic = new Dictionary<string, string>();
                XmlDocument xDoc = new XmlDocument();
                // With no resolver, external DTDs and entities named in the file are not fetched.
                xDoc.XmlResolver = null;
                xDoc.Load(sqlconfigfileName);
                XmlNodeList nodelist = xDoc.GetElementsByTagName("add");
                if (nodelist != null && nodelist.Count > 0)
                {
                    for (int i = 0; i < nodelist.Count; i++)
                    {
                        XmlNode tmpnode = nodelist.Item(i);
                        if (tmpnode.Attributes["key"] != null && tmpnode.Attributes["value"] != null)
                        {
                            // Elements missing key or value are skipped, and for duplicate keys the
                            // later element wins: key k with value 1 and then 2 yields 2.
                            if (dic.ContainsKey(tmpnode.Attributes["key"].Value))
                            {
                                dic[tmpnode.Attributes["key"].Value] = tmpnode.Attributes["value"].Value;
                            }
                            else
                            {
                                dic.Add(tmpnode.Attributes["key"].Value, tmpnode.Attributes["value"].Value);
                            }
                        }
                    }
                    // Replaced only when the file has at least one add element, so a file with none
                    // keeps the previous settings. Swapping the whole reference means readers see
                    // either the old dictionary or the new one, never a mix.
                    sqlconfig = dic;
                }
            }
            catch (Exception ex)
            {
                // A half-written file fails to load; the cache stays, and a later write reloads.
                logwriter.Error(ex);
            }
        }

        private static Dictionary<string, string> GetSqlConfig()
        {
            try
            {
                // Fast path without the lock once anything is loaded. The check is repeated inside
                // the lock so that only one thread loads the file.
                if (sqlconfig != null && sqlconfig.Count > 0)
                {
                    return sqlconfig;
                }
                lock (lockObject)
                {
                    if (sqlconfig != null && sqlconfig.Count > 0)
                    {
                        return sqlconfig;
                    }
                    if (sqlconfig == null)
                    {
                        sqlconfig = new Dictionary<string, string>();
                    }

                    XmlDocument xDoc = new XmlDocument();
                    xDoc.XmlResolver = null;
                    xDoc.Load(sqlconfigfileName);
                    XmlNodeList nodelist = xDoc.GetElementsByTagName("add");
                    if (nodelist == null || nodelist.Count == 0)
                    {
                        // With no add elements this returns null and leaves the cache empty, so
                        // the next call reads the file again.
                        return null;
                    }

                    // Filled aside and then swapped in, as the watcher does, because readers on the
                    // fast path take the cache without the lock.
                    Dictionary<string, string> dic = new Dictionary<string, string>();
                    for (int i = 0; i < nodelist.Count; i++)
                    {
                        try
                        {
                            XmlNode tmpnode = nodelist.Item(i);
                            if (tmpnode.Attributes["key"] != null && tmpnode.Attributes["value"] != null)
                            {
                                if (dic.ContainsKey(tmpnode.Attributes["key"].Value))
                                {
                                    dic[tmpnode.Attributes["key"].Value] = tmpnode.Attributes["value"].Value;
                                }
                                else
                                {
                                    dic.Add(tmpnode.Attributes["key"].Value, tmpnode.Attributes["value"].Value);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logwriter.Error(ex);
                        }
                    }
                    sqlconfig = dic;
                    return sqlconfig;
                }
            }
            catch (Exception ex)
            {
                // A load failure is logged and the current cache, which may be empty, is returned.
                logwriter.Error(ex);
                return sqlconfig;
            }
        }

        public static string GetValue(string key)
        {
            try
            {
                Dictionary<string, string> dic = GetSqlConfig();
                if (dic == null)
                {
                    // An unloaded file, a missing key and any failure all give an empty string, so
                    // callers cannot tell these cases apart.
                    return "";
                }
                if (!dic.ContainsKey(key))
                {
                    return "";
                }
                return dic[key];
            }
            catch (Exception ex)
            {
                logwriter.Error(ex);
                return "";
            }
        }

    }
}

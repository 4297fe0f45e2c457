/*
 * Implements the service operations. Each device or user lookup opens a new WQL connection from
 * the configured settings, passes the work to HostVariables or DynamicAppInstall, disposes the
 * connection and returns the result serialized as JSON. The property-store operations wrap
 * PropertyStore the same way, stamping writes with the server's local time. The lookups and
 * property-store calls catch errors, log them and return null. So a null result stands both for
 * rejected input and for a failure, and application lists are de-duplicated before they are
 * serialized.
 */
using log4net;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using MiniWebService.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Caching;
using System.Web.Script.Serialization;

namespace MiniWebService
{
    public class TSClient : ITSClient
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(TSClient));
        private static Cache appsCache = new Cache();
        /// <summary>
        /// PropertyStore holds no data between calls, so each instance sees every write through the
        /// shared partition files.
        /// </summary>
        private PropertyStore propStore = new PropertyStore();

        /// <summary>
        /// Returns the device's variables as a JSON object of name/value pairs. It returns null
        /// when the name is null, when no connection can be opened or when any step throws.
        /// </summary>
        public string GetDeviceVariables(string DeviceName)
        {
            try
            {
                if (DeviceName == null)
                {
                    log.Debug("Returning null because DeviceName parameter is null");
                    return null;
                }
                log.Debug("GetDeviceVariables for " + DeviceName);
                WqlConnectionManager connection = Connect();
                if (connection != null)
                {
                    Dictionary<String, String> list = HostVariables.GetDeviceVariables(DeviceName, connection);
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    connection.Dispose();

                    log.Debug("GetDeviceVariables returning " + serializer.Serialize(list));
                    return serializer.Serialize(list);
                }
                return null;
            }
            catch (Exception e)
            {
                log.Error("GetDeviceVariables failed", e);
                return null;
            }
        }

        public string GetAppsDeployedToDevice(string DeviceName, bool required, bool available)
        {
            WqlConnectionManager connection = null;
            try
            {
                // With both flags false there is nothing to select, so the method returns null
                // before connecting.
                if (DeviceName == null || (!required && !available))
                {
                    log.Debug("Returning null because some parameter are null or required and available is set to false.");
                    return null;
                }
                log.Debug("GetAppsDeployedToDevice for " + DeviceName + " with Required=" + required + " and Available=" + available);
                // The offer-type filter is built from the two flags before connecting and passed
                // unchanged to the application query.
                String offerTypeFilter = DynamicAppInstall.EvaluateOfferTypeFilter(required, available);
                connection = Connect();
                List<String> applications = DynamicAppInstall.GetAppNamesListForDevice(DeviceName, offerTypeFilter, connection);
                connection.Dispose();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Distinct drops repeated names and keeps the order of first appearance, so [A, B,
                // A] becomes [A, B].
                applications = applications.Distinct().ToList();
                log.Debug("GetAppsDeployedToDevice returning " + serializer.Serialize(applications));
                return serializer.Serialize(applications);
            }
            catch (Exception e)
            {
                log.Error("GetAppsDeployedToDevice failed", e);
                if (connection != null)
                {
                    connection.Dispose();
                }
                return null;
            }
        }

        public string GetAppsDeployedToUser(string userName, bool required, bool available)
        {
            WqlConnectionManager connection = null;
            try
            {
                if (userName == null || (!required && !available))
                {
                    log.Debug("Returning null because some parameter are null or required and available is set to false.");
                    return null;
                }
                log.Debug("GetAppsDeployedToUser for " + userName + " with Required=" + required + " and Available=" + available);
                String offerTypeFilter = DynamicAppInstall.EvaluateOfferTypeFilter(required, available);
                userName = userName.Replace("\"", "");
                connection = Connect();
                List<String> applications = DynamicAppInstall.GetAppNamesListForUser(userName, offerTypeFilter, connection);
                connection.Dispose();

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                applications = applications.Distinct().ToList();
                log.Debug("GetAppsDeployedToUser returning " + serializer.Serialize(applications));
                return serializer.Serialize(applications);
            }
            catch (Exception e)
            {
                log.Error("GetAppsDeployedToUser failed", e);
                if (connection != null)
                {
                    connection.Dispose();
                }
                return null;
            }
        }
        /// <summary>
        /// Collects the applications of each primary user of the device and then those of the
        /// device itself over one connection, and removes duplicates. In the result, user
        /// applications come first in primary-user order, followed by device applications not
        /// already listed.
        /// </summary>
        public string GetAppsDeployedToDeviceAndUser(string DeviceName, bool required, bool available)
        {
            WqlConnectionManager connection = null;
            try
            {
                if (DeviceName == null || (!required && !available))
                {
                    log.Debug("Returning null because some parameter are null or required and available is set to false.");
                    return null;
                }
                log.Debug("GetAppsDeployedToDeviceAndUser for " + DeviceName+ " with Required="+required+" and Available="+available);
                String offerTypeFilter = DynamicAppInstall.EvaluateOfferTypeFilter(required, available);
                connection = Connect();
                List<String> applications = new List<String>();

                //First search for apps deployed to the users
                log.Debug("Start User Part");
                List<String> primaryUsers = DynamicAppInstall.GetPrimaryUsersList(DeviceName, connection);
                
                foreach(String userName in primaryUsers){
                    List<String> userApps = DynamicAppInstall.GetAppNamesListForUser(userName, offerTypeFilter, connection);
                    // A null or empty list is skipped, since AddRange would throw on null.
                    if(userApps != null && userApps.Count > 0){
                        applications.AddRange(userApps);
                    }
                }

                log.Debug("Start Device Part");
                //Add Device Apps
                List<String> deviceApps = DynamicAppInstall.GetAppNamesListForDevice(DeviceName, offerTypeFilter, connection);
                if (deviceApps != null && deviceApps.Count > 0)
                {
                    applications.AddRange(deviceApps);
                }

                connection.Dispose();

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                applications = applications.Distinct().ToList();
                log.Debug("GetAppsDeployedToDeviceAndUser returning " + serializer.Serialize(applications));
                return serializer.Serialize(applications);
            }
            catch (Exception e)
            {
                log.Error("GetAppsDeployedToDeviceAndUser failed", e);
                if (connection != null)
                {
                    connection.Dispose();
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the device's primary users as a JSON array. On failure the error is logged and
        /// returnString stays null.
        /// </summary>
        public string GetPrimaryUsers(string DeviceName)
        {
            log.Debug("GetPrimaryUsers: " + DeviceName);
            if (DeviceName != null)
            {
                String returnString = null;
                WqlConnectionManager connection = null;
                try
                {
                    connection = Connect();
                    List<String> primaryUsers = DynamicAppInstall.GetPrimaryUsersList(DeviceName, connection);
                    connection.Dispose();

                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    returnString = serializer.Serialize(primaryUsers);
                }
                catch (System.Exception e)
                {
                    log.Error("Error: " + e.Message + " (" + e.StackTrace + ")");
                    log.Error("Wxception" + e.InnerException);
                    if (connection != null)
                    {
                        connection.Dispose();
                    }
                }
                return returnString;
            }
            return null;
        }


        /// <summary>
        /// Server local time, not UTC.
        /// </summary>
        public DateTime GetSystemTime()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// Appends a value stamped with the server's local time. Errors are only logged, so the
        /// caller gets no indication of success or failure.
        /// </summary>
        public void AddPropStoreVar(String partition, String variable, String value)
        {

            try
            {
                log.Debug("AddPropStoreVar: " + partition + " - " + variable + " - " + value);
                SingleProperty sp = new SingleProperty();
                sp.variable = variable;
                sp.value = value;
                sp.partition = partition;
                sp.date = DateTime.Now;

                propStore.addValue(partition, sp);
            }
            catch (System.Exception e)
            {
                log.Error("Error: " + e.Message + " (" + e.StackTrace + ")");
                log.Error("Wxception" + e.InnerException);
            }
        }
        /// <summary>
        /// Serializes the newest entry as a JSON object with value, date, partition and variable.
        /// JavaScriptSerializer writes the date in its \/Date(milliseconds)\/ form. Null means no
        /// entry was found or an error occurred.
        /// </summary>
        public String GetPropStoreLastVar(String partition, String variable)
        {
            log.Debug("GetPropStoreLastVar: " + partition + " - " + variable);
            String returnString = null;
            try
            {
                SingleProperty sp = propStore.getLastValue(partition, variable);
                if (sp == null)
                {
                    return null;
                }
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                returnString = serializer.Serialize(sp);
            }
            catch (System.Exception e)
            {
                log.Error("Error: " + e.Message + " (" + e.StackTrace + ")");
                log.Error("Wxception" + e.InnerException);
            }
            return returnString;
        }
        /// <summary>
        /// Same as GetPropStoreLastVar but returns a JSON array of every entry, in the order they
        /// were appended.
        /// </summary>
        public String GetPropStoreAllVar(String partition, String variable)
        {
            log.Debug("GetPropStoreAllVar: " + partition + " - " + variable);
            String returnString = null;
            try
            {
                List<SingleProperty> sp = propStore.getAllValues(partition, variable);
                if (sp == null)
                {
                    return null;
                }
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                returnString = serializer.Serialize(sp);
            }
            catch (System.Exception e)
            {
                log.Error("Error: " + e.Message + " (" + e.StackTrace + ")");
                log.Error("Wxception" + e.InnerException);
            }
            return returnString;
        }

        /// <summary>
        /// Takes the server name and credentials from application settings, where the default
        /// server is localhost and the default credentials are empty.
        /// </summary>
        private WqlConnectionManager Connect()
        {
            return Connect(Properties.Settings.Default.SccmServer, Properties.Settings.Default.SccmUserName, Properties.Settings.Default.SccmPassword);
        }

        private WqlConnectionManager Connect(String serverName, String userName, String userPassword)
        {
            log.Debug("Start connecting to SCCM(" + serverName + ", " + userName + ")");
            try
            {
                WqlConnectionManager connection = new WqlConnectionManager();

                // The server counts as local when this host's name starts with the configured
                // name, ignoring case, or when the setting is localhost. For example, host CM01 is
                // local for the setting cm01 and also for CM. A local connection is opened without
                // credentials; a remote one uses the configured user name and password.
                if(System.Net.Dns.GetHostName().ToUpper().StartsWith(serverName.ToUpper()) || "LOCALHOST" == serverName.ToUpper())
                {
                    log.Debug("SCCM is local");
                    connection.Connect(serverName);
                    
                }else
                {
                    log.Debug("SCCM is remote");
                    connection.Connect(serverName, userName, userPassword);
                }

                log.Debug("Successfully connected to SCCM");

                return connection;
            }
            catch (Exception e)
            {
                // Returns null instead of throwing; GetDeviceVariables checks for this null before
                // using the connection.
                log.Error("Connect to SCCM failed", e);
                return null;
            }
        }
    }
}

using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiniWebService.Common
{
    /// <summary>
    /// Looks up application names deployed to a device or user and keeps only those whose latest
    /// application definition has AutoInstall set to true. All queries run through the caller's
    /// connection.
    /// </summary>
    public class DynamicAppInstall
    {
        /// <summary>
        /// Log4Net Logger
        /// </summary>
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TSClient));

        /// <summary>
        /// Get AppList by UserName and Filters
        /// </summary>
        /// <param name="userName">UserName</param>
        /// <param name="OfferTypeIDFilter">Applicationfilter SQL Query string</param>
        /// <returns></returns>
        public static List<string> GetAppNamesListForUser(string userName, string OfferTypeIDFilter, WqlConnectionManager connection)
        {
            userName = userName.Replace("\\\\", @"\").Replace(@"\", @"\\");

            //List of Application Names, which are deployed and activated
            List<string> AppNames = new List<string>();

            //Write Debug log
            log.Debug("Getting Collections of " + userName);

            //Get All Collection Memberships by queriing thd users SMSId
            string strWQLFilter = "Select CollectionID from SMS_FullCollectionMembership Where SMSID='" + EscapeWql(userName, false) + "'";

            //Extend the query to include the users AD group memberships, if we should check the AD Groups
            if (MiniWebService.Properties.Settings.Default.CheckUsersADGroups == true)
            {
                // Group names are appended to the user's SMSID as OR conditions, so a group
                // deployment and a user deployment yield the same collections.
                List<string> ADGroups = GetADGroupsOfUser(userName, connection);
                // With no groups, or a null list, the query stays limited to the user's own SMSID.
                if (ADGroups != null && ADGroups.Count > 0) 
                {
                    //We need to add an OR condition for each group, otheriwse we can't query 
                    string userADGroupString = "";
                    // Each group adds one OR clause. With groups A and B the filter ends in
                    // "SMSID='user' OR SMSID='A' OR SMSID='B'".
                    foreach (string ADgroup in ADGroups)
                    {
                        // Same backslash normalisation as for the user name. Only quotes are
                        // escaped afterwards.
                        string ADgroupWqlString = ADgroup.Replace("\\\\", @"\").Replace(@"\", @"\\");

                        // The string is built by appending, so group order follows the order of
                        // the returned group names.
                        userADGroupString = userADGroupString + " OR SMSID='" + EscapeWql(ADgroupWqlString, false) + "'";
                    }

                    // No parentheses are added, so the OR clauses apply to the whole WHERE
                    // condition.
                    strWQLFilter = strWQLFilter + userADGroupString;
                } 
            }
            
            //Iterate though each collection
            IResultObject collections = connection.QueryProcessor.ExecuteQuery(strWQLFilter);
            foreach (IResultObject rsltOBJ in collections)
            {
                //Write Debug Log
                log.Debug("Getting Assignments of Collection " + rsltOBJ["CollectionId"].StringValue);

                //Iterate all Application Assignments of this collection
                IResultObject assignments = connection.QueryProcessor.ExecuteQuery("Select * from SMS_ApplicationAssignment Where TargetCollectionID='" + rsltOBJ["CollectionId"].StringValue + "' " + OfferTypeIDFilter + "and DesiredConfigType='1'");
                foreach (IResultObject appOBJ in assignments)
                {
                    //Write Debug Log
                    log.Debug("Found Assignment of Collection " + appOBJ["ApplicationName"].StringValue);

                    //Verify that inside TS AutoInstall is enabled for this App                    
                    if (isAppAutoInstallEnabled(appOBJ["ApplicationName"].StringValue, getCIVersionNumber(appOBJ["AssignedCI_UniqueID"].StringValue), connection) == true)
                    {
                        //Add Application Name to list
                        AppNames.Add(appOBJ["ApplicationName"].StringValue);
                    }

                    // Each result object is disposed as soon as its assignment has been checked.
                    appOBJ.Dispose();

                }
                assignments.Dispose();

                // The collection row is disposed only after all of its assignments have been
                // processed.
                rsltOBJ.Dispose();
            }
            collections.Dispose();

            // The list is not de-duplicated. An application deployed to several matching
            // collections appears once per assignment.
            return AppNames;
        }

        
        /// <summary>
        /// Get AppList by DeviceName and Filters
        /// </summary>
        /// <param name="DeviceName">DeviceName</param>
        /// <param name="OfferTypeIDFilter">Applicationfilter SQL Query string</param>
        /// <returns></returns>
        public static List<string> GetAppNamesListForDevice(string DeviceName, string OfferTypeIDFilter, WqlConnectionManager connection)
        {
            //Get ResourceID, to avoid joins
            int ResourceID = Common.GetResourceID(DeviceName, connection);

            //List of Application Names, which are deployed and activated
            List<string> AppNames = new List<string>();

            //Iterate though each collection
            IResultObject collections = connection.QueryProcessor.ExecuteQuery("Select CollectionID from SMS_FullCollectionMembership Where ResourceID='" + ResourceID + "'");
            foreach (IResultObject rsltOBJ in collections)
            {
                //Write Debug Log
                log.Debug("Getting Assignments of Collection " + rsltOBJ["CollectionId"].StringValue);

                //Iterate all Application Assignments of this collection
                IResultObject assignments = connection.QueryProcessor.ExecuteQuery("Select * from SMS_ApplicationAssignment Where TargetCollectionID='" + rsltOBJ["CollectionId"].StringValue + "' " + OfferTypeIDFilter + "and DesiredConfigType='1'");
                foreach (IResultObject appOBJ in assignments)
                {
                    //Write Debug Log
                    log.Debug("Found Assignment of Collection " + appOBJ["ApplicationName"].StringValue);

                    //Verify that inside TS AutoInstall is enabled for this App
                    if (isAppAutoInstallEnabled(appOBJ["ApplicationName"].StringValue, getCIVersionNumber(appOBJ["AssignedCI_UniqueID"].StringValue), connection) == true)
                    {
                        // Only this device path logs accepted applications at Info level.
                        log.Info("Add valid Application to return list: " + appOBJ["ApplicationName"].StringValue);
                        //Add Application Name to list
                        AppNames.Add(appOBJ["ApplicationName"].StringValue);
                    }

                    // Disposed after the name has been added, since the name is read from this
                    // object.
                    appOBJ.Dispose();

                }
                assignments.Dispose();

                // The collection row stays alive while its inner assignment query runs.
                rsltOBJ.Dispose();
            }
            collections.Dispose();

            // Empty when the device is in no collection with matching auto-install assignments.
            return AppNames;
        }


        /// <summary>
        /// Get Primary Users of Specific Device
        /// </summary>
        /// <param name="DeviceName">DeviceName</param>
        /// <returns></returns>
        public static List<string> GetPrimaryUsersList(string DeviceName, WqlConnectionManager connection)
        {
            //Write Debug Log
            log.Debug("Requesting Primary Users of " + DeviceName);

            //Query all primary users specified for this device
            IResultObject Users = connection.QueryProcessor.ExecuteQuery("Select * from SMS_UserMachineRelationship Where ResourceName='" + EscapeWql(DeviceName, true) + "' and IsActive='1' and types='1'");

            //Create a new List of strings, which we will return
            List<string> UsersList = new List<string>();

            //Interate though found Users
            foreach (IResultObject user in Users)
            {
                //Write Debug Log
                log.Debug("Found: " + user["UniqueUserName"].StringValue);

                //Add User to the return list
                UsersList.Add(user["UniqueUserName"].StringValue);

                // Disposed after its name has been copied into the list.
                user.Dispose();
            }
            Users.Dispose();

            //return Users
            return UsersList;
        }

        /// <summary>
        /// Get Groups which the specified User is in
        /// </summary>
        /// <param name="UserName">AD Username</param>
        /// <returns></returns>
        public static List<string> GetADGroupsOfUser(string UserName, WqlConnectionManager connection)
        {
            //Write Debug Log
            log.Debug("Requesting AD Groups of User " + UserName);

            //Query Groups where the user is in
            IResultObject Users = connection.QueryProcessor.ExecuteQuery("Select * from SMS_R_User Where UniqueUserName='" + EscapeWql(UserName, false) + "'");

            //Create a new List of strings, which we will return
            List<string> GroupsList = new List<string>();

            //Iterate though found Users
            foreach (IResultObject user in Users)
            {
                //Write Debug Log
                log.Debug("Found: " + string.Join(", ", user["UserGroupName"].StringArrayValue));

                //Add Groups to the return list
                GroupsList.AddRange(user["UserGroupName"].StringArrayValue.ToList());

                // If several user records match, their group lists are concatenated, duplicates
                // included.
                user.Dispose();
            }
            Users.Dispose();

            //return Groups
            return GroupsList;
        }

        /// <summary>
        /// Evaluates the available and required Setting to a WQL Filter query string
        /// </summary>
        /// <param name="required">Should we search for Required Applications</param>
        /// <param name="available">Should we search for Available Applications</param>
        /// <returns></returns>
        public static string EvaluateOfferTypeFilter(bool required, bool available)
        {
            //Define Return Value
            string OfferTypeIDFilter = "";

            //Evaluate based on booleans, which responsetype we should query
            if (available == true && required == false)
            {
                // Only available deployments are returned.
                OfferTypeIDFilter = "and OfferTypeID='2' ";
            }
            else if (available == false && required == true)
            {
                // Only required deployments are returned.
                OfferTypeIDFilter = "and OfferTypeID='0' ";
            }

            // With both flags true or both false the filter stays empty, so all offer types match.
            // The trailing space keeps the next "and" separated.
            return OfferTypeIDFilter;
        }

        /// <summary>
        /// Verifies if AutoInstall is enabled for the Application
        /// </summary>
        /// <param name="AppName">AppName</param>
        /// <param name="CIVersion">CI Version of the Application</param>
        /// <returns></returns>
        public static bool isAppAutoInstallEnabled(string AppName, int CIVersion, WqlConnectionManager connection)
        {
            //Write Debug Log
            log.Debug("Verify if Application " + AppName + " is AutoInstall enabled for TS ");

            //Instantiate a AppList cache
            AppCache appCache = new AppCache();

            //Helper var
            int validResults = 0;

            //return val
            bool valid = false;

            //Verify if the App is already in cache
            if (appCache.IsAppInCache(AppName, CIVersion) == true)
            {
                //Set Helper
                validResults = 1;

                //Verify if AutoInstall is enabled and add to list
                valid = appCache.AppAllowedInTS(AppName, CIVersion);

                //Write Debug Log
                log.Debug("Found Application in Cache " + AppName + " with Version " + CIVersion + " has AutoInstall=" + (valid));

            }
            else
            {
                //Query the SCCM Database
                IResultObject apps = connection.QueryProcessor.ExecuteQuery("Select * from SMS_ApplicationLatest Where LocalizedDisplayName='" + EscapeWql(AppName, true) + "'");

                // Counts matches by display name. Only exactly one match gives a usable result.
                foreach (IResultObject app in apps)
                {
                    //Write Debug Log
                    log.Debug("Found Application " + app["LocalizedDisplayName"].StringValue);

                    //We need to get the gull object so the SDMPackageXML is populated
                    app.Get();

                    //Verify if we setup the AppName for AutoInstall
                    valid = app["SDMPackageXML"].StringValue.Contains(@"<AutoInstall>true</AutoInstall>");

                    //Correct results
                    validResults++;
                }

                //Check if we have an application in cache
                if (validResults == 1)
                {
                    //Write Debug Log
                    log.Debug("Add Application to Cache " + AppName + " has AutoInstall=" + (valid));

                    //Add Entry to the cache
                    appCache.addValue(AppName, CIVersion, valid);
                }

                apps.Dispose();
            }

            // Zero or several matching applications never return true. The cache is also written
            // only when there is exactly one match.
            if (validResults == 1)
            {
                return valid;
            }
            else
            {
                //Write Debug Log
                log.Warn("Didn't found exactly one(" + validResults + ") Application " + AppName);

                // An ambiguous or unknown application name is treated as not auto-install enabled.
                return false;
            }
        }

        /// <summary>
        /// Extracts from CI_UniqueID the CIVersion
        /// </summary>
        /// <param name="CIUniqueID">SCCM CI_UniqueID</param>
        /// <returns></returns>
        public static int getCIVersionNumber(string CIUniqueID)
        {
            //Reduce result only to the version number

            CIUniqueID = CIUniqueID.Remove(0, CIUniqueID.LastIndexOf(@"/")).Replace("/", "");

            //Convert result to int and return
            return Convert.ToInt32(CIUniqueID);
        }

        /// <summary>
        /// Escapes a value for use inside a quoted WQL string literal
        /// </summary>
        /// <param name="value">Value to escape</param>
        /// <param name="escapeBackslashes">Should backslashes be escaped as well</param>
        /// <returns></returns>
        private static string EscapeWql(string value, bool escapeBackslashes)
        {
            // A null value is passed through unchanged.
            if (value == null)
            {
                return value;
            }

            // Callers that have already doubled backslashes pass false here to avoid quadrupling
            // them.
            if (escapeBackslashes == true)
            {
                value = value.Replace(@"\", @"\\");
            }

            // Single quotes are escaped so the value cannot end the quoted WQL literal. For
            // example, O'Neil becomes O\'Neil.
            return value.Replace("'", @"\'");
        }
    }
}

/*
 * Runs the device and user operations of TSClient against a small site written to a temporary
 * file. Before any call, the constructor writes the site, removes the shared application cache and
 * points CM_SITE_FILE at the file, so each test starts from the same data with nothing cached.
 * Results are compared as the exact JSON strings the operations return.
 */
using System;
using System.Configuration;
using System.IO;
using Xunit;

namespace MiniWebService.Tests
{
    /// <summary>
    /// The device and user operations on a site file for the stand-in in stubs/.
    /// </summary>
    public class SiteTests : IDisposable
    {
        /// <summary>
        /// PC01 (resource 16777220) has two variables and three user relationships, two of them
        /// active, and it belongs to C1, whose four deployments differ in offer type, AutoInstall
        /// flag and whether their name is unique. The user belongs to C2 directly and to C3 through
        /// its group. PC03 is only in C4, whose application name holds an apostrophe and so is
        /// quoted with doubled double quotes.
        /// </summary>
        private const string Site = @"<site>
  <SMS_R_System ResourceID='16777220' Name='PC01' Obsolete='0' Decommissioned='0' />
  <SMS_R_System ResourceID='16777221' Name='PC02' Obsolete='1' Decommissioned='0' />
  <SMS_R_System ResourceID='16777222' Name='PC03' Obsolete='0' Decommissioned='0' />
  <SMS_MachineSettings ResourceID='16777220'><MachineVariables Name='A' Value='1' /><MachineVariables Name='B' Value='2' /></SMS_MachineSettings>
  <SMS_MachineSettings ResourceID='16777221'><MachineVariables Name='C' Value='3' /></SMS_MachineSettings>
  <SMS_R_User UniqueUserName='CONTOSO\alice'><UserGroupName>CONTOSO\Sales</UserGroupName></SMS_R_User>
  <SMS_UserMachineRelationship ResourceName='PC01' UniqueUserName='CONTOSO\alice' IsActive='1' Types='1' />
  <SMS_UserMachineRelationship ResourceName='PC01' UniqueUserName='CONTOSO\bob' IsActive='1' Types='1' />
  <SMS_UserMachineRelationship ResourceName='PC01' UniqueUserName='CONTOSO\carol' IsActive='0' Types='1' />
  <SMS_FullCollectionMembership CollectionID='C1' ResourceID='16777220' />
  <SMS_FullCollectionMembership CollectionID='C2' SMSID='CONTOSO\alice' />
  <SMS_FullCollectionMembership CollectionID='C3' SMSID='CONTOSO\Sales' />
  <SMS_FullCollectionMembership CollectionID='C4' ResourceID='16777222' />
  <SMS_ApplicationAssignment TargetCollectionID='C1' ApplicationName='Office' AssignedCI_UniqueID='S/A_1/2' OfferTypeID='0' DesiredConfigType='1' />
  <SMS_ApplicationAssignment TargetCollectionID='C1' ApplicationName='Viewer' AssignedCI_UniqueID='S/A_2/1' OfferTypeID='2' DesiredConfigType='1' />
  <SMS_ApplicationAssignment TargetCollectionID='C1' ApplicationName='Legacy' AssignedCI_UniqueID='S/A_3/1' OfferTypeID='0' DesiredConfigType='1' />
  <SMS_ApplicationAssignment TargetCollectionID='C1' ApplicationName='Twin' AssignedCI_UniqueID='S/A_4/1' OfferTypeID='0' DesiredConfigType='1' />
  <SMS_ApplicationAssignment TargetCollectionID='C2' ApplicationName='Notepad' AssignedCI_UniqueID='S/A_5/1' OfferTypeID='2' DesiredConfigType='1' />
  <SMS_ApplicationAssignment TargetCollectionID='C3' ApplicationName='CRM' AssignedCI_UniqueID='S/A_6/1' OfferTypeID='0' DesiredConfigType='1' />
  <SMS_ApplicationAssignment TargetCollectionID='C4' ApplicationName=""Bob's Tool"" AssignedCI_UniqueID='S/A_7/1' OfferTypeID='0' DesiredConfigType='1' />
  <SMS_ApplicationLatest LocalizedDisplayName='Office'><SDMPackageXML>&lt;AutoInstall&gt;true&lt;/AutoInstall&gt;</SDMPackageXML></SMS_ApplicationLatest>
  <SMS_ApplicationLatest LocalizedDisplayName='Viewer'><SDMPackageXML>&lt;AutoInstall&gt;true&lt;/AutoInstall&gt;</SDMPackageXML></SMS_ApplicationLatest>
  <SMS_ApplicationLatest LocalizedDisplayName='Legacy'><SDMPackageXML>&lt;AutoInstall&gt;false&lt;/AutoInstall&gt;</SDMPackageXML></SMS_ApplicationLatest>
  <SMS_ApplicationLatest LocalizedDisplayName='Twin'><SDMPackageXML>&lt;AutoInstall&gt;true&lt;/AutoInstall&gt;</SDMPackageXML></SMS_ApplicationLatest>
  <SMS_ApplicationLatest LocalizedDisplayName='Twin'><SDMPackageXML>&lt;AutoInstall&gt;true&lt;/AutoInstall&gt;</SDMPackageXML></SMS_ApplicationLatest>
  <SMS_ApplicationLatest LocalizedDisplayName='Notepad'><SDMPackageXML>&lt;AutoInstall&gt;true&lt;/AutoInstall&gt;</SDMPackageXML></SMS_ApplicationLatest>
  <SMS_ApplicationLatest LocalizedDisplayName=""Bob's Tool""><SDMPackageXML>&lt;AutoInstall&gt;true&lt;/AutoInstall&gt;</SDMPackageXML></SMS_ApplicationLatest>
  <SMS_ApplicationLatest LocalizedDisplayName='CRM'><SDMPackageXML>&lt;AutoInstall&gt;true&lt;/AutoInstall&gt;</SDMPackageXML></SMS_ApplicationLatest>
</site>";

        private readonly TSClient client = new TSClient();
        private readonly string siteFile = Path.GetTempFileName();
        /// <summary>
        /// TSClient keeps its AutoInstall answers in this file beside the program, and the file
        /// outlives a single test.
        /// </summary>
        private readonly string appCacheFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppCache.xml");

        public SiteTests()
        {
            File.WriteAllText(siteFile, Site);
            // Without this, an answer cached by an earlier test would hide the site data that this
            // test sets up.
            File.Delete(appCacheFile);
            Environment.SetEnvironmentVariable("CM_SITE_FILE", siteFile);

            // Mono's settings provider reads the runner's config, not this assembly's.
            SettingsBase settings = (SettingsBase)typeof(TSClient).Assembly.GetType("MiniWebService.Properties.Settings").GetProperty("Default").GetValue(null);
            // Turns on group lookup, on which the user tests' second result depends, because that
            // app is deployed only to the group's collection C3.
            settings["CheckUsersADGroups"] = true;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("CM_SITE_FILE", null);
            File.Delete(siteFile);
        }

        [Fact]
        public void GetDeviceVariables()
        {
            // PC01 maps to resource 16777220, whose MachineVariables become a JSON object of name
            // to value, in file order.
            Assert.Equal("{\"A\":\"1\",\"B\":\"2\"}", client.GetDeviceVariables("PC01"));
            Assert.Equal("{\"C\":\"3\"}", client.GetDeviceVariables("PC02"));
            // An unknown device gives the JSON text null, while an unreadable site gives a null
            // reference.
            Assert.Equal("null", client.GetDeviceVariables("PC99"));
        }

        [Fact]
        public void GetPrimaryUsers()
        {
            // The relationship with IsActive 0 is left out. Each backslash is doubled once by JSON
            // and again by the C# literal.
            Assert.Equal("[\"CONTOSO\\\\alice\",\"CONTOSO\\\\bob\"]", client.GetPrimaryUsers("PC01"));
        }

        [Fact]
        public void GetAppsDeployedToDeviceLeavesOutAppsNotAutoInstalledOrAmbiguous()
        {
            // Of C1's four deployments, the one whose AutoInstall is false drops out, and so does
            // Twin, because two SMS_ApplicationLatest instances share its name.
            Assert.Equal("[\"Office\",\"Viewer\"]", client.GetAppsDeployedToDevice("PC01", true, true));
        }

        [Fact]
        public void GetAppsDeployedToUserIncludesTheUsersADGroups()
        {
            // The first name comes from the user's own collection C2 and the second from its
            // group's collection C3.
            Assert.Equal("[\"Notepad\",\"CRM\"]", client.GetAppsDeployedToUser("CONTOSO\\alice", true, true));
        }

        [Fact]
        public void GetAppsDeployedToDeviceAndUser()
        {
            // Deployments of the device's active primary users are listed before the device's own
            // deployments.
            Assert.Equal("[\"Notepad\",\"CRM\",\"Office\",\"Viewer\"]", client.GetAppsDeployedToDeviceAndUser("PC01", true, true));
        }

        [Fact]
        public void OfferTypeFilter()
        {
            // The first flag keeps the OfferTypeID 0 deployment and the second keeps the
            // OfferTypeID 2 one; with neither flag set, the result is null rather than an empty
            // array.
            Assert.Equal("[\"Office\"]", client.GetAppsDeployedToDevice("PC01", true, false));
            Assert.Equal("[\"Viewer\"]", client.GetAppsDeployedToDevice("PC01", false, true));
            Assert.Null(client.GetAppsDeployedToDevice("PC01", false, false));
        }

        [Fact]
        public void AutoInstallIsAnsweredFromTheCache()
        {
            // The first lookup caches the app with CIVersion 2, the last segment of its
            // AssignedCI_UniqueID.
            client.GetAppsDeployedToDevice("PC01", true, false);
            Assert.Contains("ApplicationName=\"Office\" CIVersion=\"2\" AllowedInTS=\"True\"", File.ReadAllText(appCacheFile));

            // With every AutoInstall now false in the site, the app is still listed, so this
            // answer comes from the cache.
            File.WriteAllText(siteFile, Site.Replace("&lt;AutoInstall&gt;true", "&lt;AutoInstall&gt;false"));
            Assert.Equal("[\"Office\"]", client.GetAppsDeployedToDevice("PC01", true, false));
        }

        [Fact]
        public void AppNameWithAnApostropheIsLookedUpAndThenAnsweredFromTheCache()
        {
            Assert.Equal("[\"Bob\\u0027s Tool\"]", client.GetAppsDeployedToDevice("PC03", true, true));
            Assert.Equal("[\"Bob\\u0027s Tool\"]", client.GetAppsDeployedToDevice("PC03", true, true));
        }

        [Fact]
        public void UnreadableSiteGivesNull()
        {
            // With the site file gone, loading the site fails, and each operation returns null
            // instead of throwing.
            File.Delete(siteFile);
            Assert.Null(client.GetDeviceVariables("PC01"));
            Assert.Null(client.GetAppsDeployedToDevice("PC01", true, true));
            Assert.Null(client.GetPrimaryUsers("PC01"));
        }
    }
}

// site.js: the script embedded in DornenoAdminSite.dll (WebResourceFromPath.axd?file=scripts/site.js)
window.dornenoSite = "embedded";

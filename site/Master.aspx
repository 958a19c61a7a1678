<%@ Page Language="C#" Inherits="Dorneno.Site.Library.MasterDemoPage" %>

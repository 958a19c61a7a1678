<%@ Page Language="C#" Inherits="Dorneno.Site.ScriptsPage" %>

<%@ Page Language="C#" Inherits="Dorneno.Site.PrecompiledUrlsPage" %>

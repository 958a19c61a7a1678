<%@ Page Language="C#" Inherits="Dorneno.Site.AdminPage" %>

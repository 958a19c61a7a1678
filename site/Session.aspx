<%@ Page Language="C#" Inherits="Dorneno.Site.SessionPage" EnableSessionState="true" %>

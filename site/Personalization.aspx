<%@ Page Language="C#" Inherits="Dorneno.Site.PersonalizationPage" %>

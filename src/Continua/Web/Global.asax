<%@ Application Inherits="Continua.Web.Global" Language="C#" %>

<%@ Application Language="C#" Inherits="Gateway.MvcApplication" %>

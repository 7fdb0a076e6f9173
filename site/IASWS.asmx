<%@ WebService Language="C#" Class="IASWS" %>

<%@ WebService Language="C#" Class="LanbeNia.OutlookMobileService" %>

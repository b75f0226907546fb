<%@ WebService Language="C#" Class="ImageWebApp.UploadService" %>

<%@ WebHandler Language="C#" Class="ImageWebApp.ImageHandler" %>

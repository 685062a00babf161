<%@ Application Inherits="track.Global" Language="C#" %>

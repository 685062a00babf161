<%@ Page Language="C#" AutoEventWireup="false" Inherits="track.TrackRedirectPage" %>

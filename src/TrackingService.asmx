<%@ WebService Language="C#" Class="track.TrackingService" %>

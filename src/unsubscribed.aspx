<%@ Page Language="C#" AutoEventWireup="false" Inherits="track.unsubscribed" %>
<html>
<body>
	<form runat="server">
		<asp:Label id="Label1" runat="server" /> was unsubscribed.
	</form>
</body>
</html>

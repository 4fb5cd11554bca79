<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="About.aspx.cs" Inherits="Site.About" %>
<html>
<body>About</body>
</html>

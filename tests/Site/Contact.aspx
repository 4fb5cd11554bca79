<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Contact.aspx.cs" Inherits="Contact" %>
<html>
<body>Contact</body>
</html>

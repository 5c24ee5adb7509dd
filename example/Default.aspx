<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>bATR example</title>
    <script type="text/javascript" src="bATR.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <bATR:bATRImage ID="Heading" runat="server" Style="title" Text="Hello from bATR" />
        <p id="intro">This text is replaced by its image in the browser.</p>
    </form>
    <script type="text/javascript">bATRReplace(document.getElementById('intro'), 'default', 'text');</script>
</body>
</html>

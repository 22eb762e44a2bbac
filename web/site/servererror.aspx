<%@ Page Language="C#" %>
<html>
<head><title>Server error</title></head>
<body>
<h1>Server error</h1>
<p><%: Session["ErrorSummary"] %></p>
<pre><%: Session["ErrorDetails"] %></pre>
</body>
</html>

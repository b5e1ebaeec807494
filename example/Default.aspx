<%@ Page Language="C#" Inherits="DrameTec.Postback4.OboutPage" %>
<script runat="server">
	public int Sum(int a, int b)
	{
		return a + b;
	}

	public string Greet(string name)
	{
		ExecAtClient("document.getElementById('greeting').style.color = 'green';");
		return "Hello, " + name + "!";
	}

	public int Tree(string eventType, string eventData)
	{
		dorveRia.TreeDB tree = new dorveRia.TreeDB();
		tree.ConnectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + Server.MapPath("tree.db");
		tree.EventType = eventType;
		tree.EventData = eventData;
		return tree.Process();
	}
</script>
<html>
<head><title>Postback4 example</title></head>
<body>
	<p><input id="a" value="2"> + <input id="b" value="40">
		<button onclick="ob_post.AddParam('a', document.getElementById('a').value); ob_post.AddParam('b', document.getElementById('b').value); ob_post.post(null, 'Sum', function (s) { document.getElementById('sum').innerHTML = s; }); return false;">Sum</button>
		= <span id="sum"></span></p>
	<p><input id="name" value="world">
		<button onclick="ob_post.AddParam('name', document.getElementById('name').value); ob_post.post(null, 'Greet', function (s) { document.getElementById('greeting').innerHTML = s; }); return false;">Greet</button>
		<span id="greeting"></span></p>
	<p><select id="eventType"><option>Add</option><option>Edit</option><option>Remove</option><option>UpdateLevel</option></select>
		<input id="eventData" value="root|n1|Node 1||false">
		<button onclick="ob_post.AddParam('eventType', document.getElementById('eventType').value); ob_post.AddParam('eventData', document.getElementById('eventData').value); ob_post.post(null, 'Tree', function (s) { document.getElementById('tree').innerHTML = s; }); return false;">Tree</button>
		<span id="tree"></span></p>
</body>
</html>

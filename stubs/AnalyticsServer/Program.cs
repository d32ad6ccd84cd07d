// Stand-in for the analytics server, which is not here: listens on the localhost prefix given as its
// argument (e.g. http://localhost:8080/), prints each posted body on its own line and answers 200.
using System;
using System.IO;
using System.Net;

var listener = new HttpListener();
listener.Prefixes.Add(args[0]);
listener.Start();

while (true)
{
    var context = listener.GetContext();

    using (var reader = new StreamReader(context.Request.InputStream))
    {
        Console.WriteLine(reader.ReadToEnd());
    }

    context.Response.StatusCode = 200;
    context.Response.Close();
}

// Stand-in for the licence catalog, the licence server of the program's maker (the Catalog:*
// settings of the server), which can't be had here. As a licence server's stand-in must, it
// refuses every call: each POST is answered with the error LICENSEMISSING, and nothing it answers
// lets a request pass the server's licence check.
var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/{**path}", () => Results.Text(
    "{\"Error\":{\"Code\":\"LICENSEMISSING\",\"Details\":\"This stand-in of the licence catalog refuses every call.\"}}",
    "application/json"));

app.Run();

// Stand-in for Duplicati 2.1's REST API (placeholder until written).
var app = DuplicatiServerApp.Build(args);
app.Run();

public static class DuplicatiServerApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        return builder.Build();
    }
}

// Stands in for four servers that can't be had here, in one program: the Ada WebAPI (/ada), the Welrodex API
// (/welrodex), the IPFS upload store and its gateway (host {cid}.ipfs.w3s.link) and the compiler service
// (host compiler.example). Data lives in memory. Hosts are told apart by the Host header.
using Welrodex.Ada.App.Model;
using Welrodex.Stubs.Servers;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
builder.Services.ConfigureHttpJsonOptions(o =>
{
    // Property names as declared (the client reads case-sensitively); accounting tasks carry "$type".
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.AllowOutOfOrderMetadataProperties = true;
    o.SerializerOptions.ConfigureAdaDtoInheritance();
});
builder.Services.AddSingleton<IpfsStore>();
builder.Services.AddSingleton<AdaStore>();
builder.Services.AddSingleton<InvoiceAutomation>();
builder.Services.AddSingleton<WorkflowStore>();
builder.Services.AddSingleton<NodeCompiler>();

var app = builder.Build();
app.UseCors();
app.MapAdaApi();
app.MapWelrodexApi();
app.MapIpfsGateway();
app.MapCompiler();
app.Run();

public partial class Program { }

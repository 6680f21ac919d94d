/*
 * Base for per-action settings: it keeps the application configuration and the request query for
 * subclasses, and it supplies the fixed demo notice text.
 */
namespace DocuMasker.Server.Controllers.ActionCfg;

public class CfgBase
{
    protected readonly IConfiguration Cfg;
    protected readonly IQueryCollection Query;

    public string DemoMessage { get => "This document is created using a demo version of DocuMasker. Visit https://licensing.example for more information."; }
    
    public CfgBase(IConfiguration configuration, IQueryCollection query)
    {
        Cfg = configuration;
        Query = query;
    }
}

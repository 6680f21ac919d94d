/*
 * Empty marker type that names the shared localization resources.
 */
namespace DocuMasker.Server;

public class SharedResources { }

// One short example of the two libraries. Run it from the root of the repository:
//   dotnet run --project examples -- data.json "//name" data.csv product.lic
using System;
using System.IO;
using SYVAZO.CSV;
using SYVAZO.Hash;
using SYVAZO.JSON;
using SYVAZO.JSON.xpath4json;
using SYVAZO.License;
using SYVAZO.Utilities;

if (args.Length < 4)
{
    Console.WriteLine("usage: dotnet run --project examples -- JSON-FILE PATH CSV-FILE LICENSE-FILE");
    return 1;
}
string json = File.ReadAllText(args[0]);

// A path expression over the JSON file, and the same JSON as XML
foreach (JSONReference match in new JSONXPathBrowser(json).SelectMany(args[1]))
    Console.WriteLine("match: " + match);
Console.WriteLine(new JSONXml(JSONParser.JsonDecode(json)).ToString());

// The suggested data type of each column of the CSV file, below its header row
Console.WriteLine("columns: " + string.Join(", ", CsvUtility.SuggestColumnDatatype(new FileInfo(args[2]), skipRows: 1)));

// The hashes of the JSON file
Console.WriteLine("MD5:    " + MD5.CalculateHash(args[0]));
Console.WriteLine("SHA1:   " + SHA1.CalculateHash(args[0]));
Console.WriteLine("SHA256: " + SHA256.CalculateHash(args[0]));
Console.WriteLine("SHA384: " + SHA384.CalculateHash(args[0]));
Console.WriteLine("SHA512: " + SHA512.CalculateHash(args[0]));

// The licence state of a product, and what License says of the licence file
Console.WriteLine("licensed: " + RuntimeLicense.IsLicensed("DocuMasker.Server") + ", " + RuntimeLicense.LicenseInfo("DocuMasker.Server"));
try
{
    new License(args[3]);
    Console.WriteLine("the licence file is valid");
}
catch (Exception ex)
{
    Console.WriteLine(new ProcessMessage(ex).Text);
}
return 0;

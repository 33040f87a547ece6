// Encodes each argument's UTF-8 bytes as Base64Url and decodes the result back.
// With -d as the first argument, decodes each following argument instead.
using System;
using System.Buffers.Text;
using System.Text;

bool decode = args.Length > 0 && args[0] == "-d";
foreach (string arg in decode ? args[1..] : args)
{
    if (decode)
    {
        if (!Base64Url.IsValid(arg))
        {
            Console.WriteLine($"{arg}: not valid Base64Url");
            continue;
        }
        Console.WriteLine($"{arg} -> {Encoding.UTF8.GetString(Base64Url.DecodeFromChars(arg))}");
    }
    else
    {
        string encoded = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(arg));
        Console.WriteLine($"{arg} -> {encoded} -> {Encoding.UTF8.GetString(Base64Url.DecodeFromChars(encoded))}");
    }
}

using System;
using ITDestekApp;

// Takes a snapshot of this machine and prints every field.
var info = new SysInfoService();
foreach (var property in typeof(SysInfoService).GetProperties())
{
    Console.WriteLine($"{property.Name}: {property.GetValue(info)}");
}

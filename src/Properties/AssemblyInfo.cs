using System.Runtime.InteropServices;

[assembly: Guid("5d3c8a2e-6f41-4b7a-9c1e-2a7f0b9d4e61")]

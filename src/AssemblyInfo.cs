using System.Reflection;

[assembly: AssemblyTitle("ValheimCN - 英灵汉化")]
[assembly: AssemblyDescription("第三方 MOD 汉化聚合 + 游戏信息面板汉化")]
[assembly: AssemblyCompany("ValheimCN")]
[assembly: AssemblyCopyright("Copyright © 2026 ValheimCN")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]

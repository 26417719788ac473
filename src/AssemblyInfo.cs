using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;

// Managed code に対する一般情報は以下の属性セットをとおして制御されます。
// 一般情報を変更するには、これらの属性値を変更してください。
[assembly: AssemblyTitle("土管")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("alrovik-net.co.jp")]
[assembly: AssemblyProduct("土管")]
[assembly: AssemblyCopyright("COPYRIGHT 2025,(c) alrovik-net.co.jp. All rights reserved.")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// ComVisible を false に設定すると、その型はこのアセンブリ内で COM コンポーネントから 
// 参照不可能になります。COM からこのアセンブリ内の型にアクセスする場合は、
// その型の ComVisible 属性を true に設定してください。
[assembly: ComVisible(false)]
[assembly: NeutralResourcesLanguage("ja")]
[assembly: AssemblyVersion("0.27.0.0")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Alledor.Tests")]

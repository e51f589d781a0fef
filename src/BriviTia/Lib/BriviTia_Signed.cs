using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
namespace AntiDebug
{
	internal class StrongNameVerifier
	{
		[global::System.Runtime.InteropServices.DllImport("mscoree.dll", CharSet = CharSet.Unicode, EntryPoint = "StrongNameSignatureVerificationEx")]
		internal static extern bool StrongNameSignatureVerificationEx(string filePath, [global::System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] bool forceVerification, [global::System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] ref bool wasVerified);

		private static bool IsRunningOnMono()
		{
			return Type.GetType("Mono.Runtime") != null;
		}

		internal static void EnsureStrongName()
		{
			string s = "mKRN1bs7vXk=";
			bool flag = Environment.Version.Major >= 4;
			if (flag)
			{
				bool flag2 = !StrongNameVerifier.IsRunningOnMono();
				if (flag2)
				{
					StrongNameVerifier.ClrHostLoader.VerifyAssemblySignature(s);
					return;
				}
			}
			StrongNameVerifier.VerifyStrongName(s);
		}

		internal static void VerifyStrongName(string expectedToken)
		{
			Exception ex = null;
			bool flag = false;
			try
			{
				bool flag2 = expectedToken != null;
				if (flag2)
				{
					bool flag3 = expectedToken.Length > 0;
					if (flag3)
					{
						byte[] array = Convert.FromBase64String(expectedToken);
						bool flag4 = array != null;
						if (flag4)
						{
							byte[] publicKeyToken = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
							int num = 0;
							while (num < array.Length)
							{
								bool flag5 = array[num] != publicKeyToken[num];
								if (flag5)
								{
									throw new Exception("Public key mistmatch");
								}
								num++;
							}
						}
					}
				}
				bool flag6 = false;
				string location = Assembly.GetExecutingAssembly().Location;
				bool flag7 = location == null || location.Length == 0;
				if (flag7)
				{
					flag = true;
				}
				else
				{
					bool flag9 = StrongNameVerifier.StrongNameSignatureVerificationEx(location, true, ref flag6);
					bool flag8 = !flag6;
					if (flag8)
					{
						flag = false;
					}
					else
					{
						flag = flag9;
					}
					bool flag10 = !flag;
					if (flag10)
					{
						throw new Exception(string.Format("Verification via API failed. Verified = {0}, Return={1}, Location={2}", flag6, flag9, location));
					}
				}
			}
			catch (DllNotFoundException)
			{
				flag = true;
			}
			catch (Exception ex2)
			{
				ex = ex2;
			}
			bool flag11 = !flag;
			if (flag11)
			{
				string text = string.Concat(new string[]
				{
					"Strong name validation for the assembly '",
					Assembly.GetExecutingAssembly().GetName().Name,
					"'  failed. Assembly not strong-named or is tampered. "
				});
				bool flag12 = ex != null;
				if (flag12)
				{
					text = string.Concat(new string[]
					{
						text,
						ex.Message,
						" (",
						ex.GetType().FullName,
						")"
					});
				}
				throw new Exception(text);
			}
		}

		private class ClrHostLoader
		{
			[global::System.Runtime.InteropServices.DllImport("mscoree.dll", EntryPoint = "CLRCreateInstance")]
			private static extern int CreateClrInstance(ref Guid classId, ref Guid interfaceId, ref IntPtr instance);

			private static Guid ClsidStrongName = new Guid("B79B0ACD-F5CD-409b-B5A5-A16244610B92");

			private static Guid IidStrongName = new Guid("9FD93CCF-3280-4391-B3A9-96E1CDE77C8D");

			private static Guid ClsidMetaHost = new Guid("9280188D-0E8E-4867-B30C-7FA83884E8DE");

			private static Guid IidMetaHost = new Guid("D332DB9E-B9B3-4125-8207-A14884F53216");

			private static Guid IidRuntimeInfo = new Guid("BD39D1D2-BA2F-486a-89B0-B4B0CB466891");

			internal static void VerifyAssemblySignature(string expectedToken)
			{
				bool flag = false;
				Exception ex = null;
				try
				{
					bool flag2 = expectedToken != null;
					if (flag2)
					{
						bool flag3 = expectedToken.Length > 0;
						if (flag3)
						{
							byte[] array = Convert.FromBase64String(expectedToken);
							bool flag4 = array != null;
							if (flag4)
							{
								byte[] publicKeyToken = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
								int num = 0;
								while (num < array.Length)
								{
									bool flag5 = array[num] != publicKeyToken[num];
									if (flag5)
									{
										throw new Exception("Public Key mistmatch");
									}
									num++;
								}
							}
						}
					}
					string location = Assembly.GetExecutingAssembly().Location;
					bool flag6 = location == null || location.Length == 0;
					if (flag6)
					{
						flag = true;
					}
					else
					{
						flag = StrongNameVerifier.ClrHostLoader.CheckSignature(location);
						bool flag7 = !flag;
						if (flag7)
						{
							throw new Exception("Verification via API failed.");
						}
					}
				}
				catch (Exception ex2)
				{
					ex = ex2;
				}
				bool flag8 = !flag;
				if (flag8)
				{
					string text = "Strong name validation for the assembly '" + Assembly.GetExecutingAssembly().GetName().Name + "'  failed. Assembly not strong-named or is tampered. ";
					bool flag9 = ex != null;
					if (flag9)
					{
						text += ex.Message;
					}
					throw new Exception(text);
				}
			}

			private static bool CheckSignature(string filePath)
			{
				StrongNameVerifier.ClrHostLoader.IClrMetaHost metaHost = null;
				StrongNameVerifier.ClrHostLoader.IClrRuntimeInfo runtimeInfo = null;
				StrongNameVerifier.ClrHostLoader.IClrStrongName strongName = null;
				bool result;
				try
				{
					IntPtr zero = IntPtr.Zero;
					int num = StrongNameVerifier.ClrHostLoader.CreateClrInstance(ref StrongNameVerifier.ClrHostLoader.ClsidMetaHost, ref StrongNameVerifier.ClrHostLoader.IidMetaHost, ref zero);
					bool flag = num != 0;
					if (flag)
					{
						result = false;
					}
					else
					{
						bool flag2 = zero != IntPtr.Zero;
						if (flag2)
						{
							metaHost = (Marshal.GetObjectForIUnknown(zero) as StrongNameVerifier.ClrHostLoader.IClrMetaHost);
							Marshal.Release(zero);
							string text = Environment.Version.ToString();
							text = "v" + text.Substring(0, text.LastIndexOf('.'));
							zero = IntPtr.Zero;
							num = metaHost.GetRuntime(text, ref StrongNameVerifier.ClrHostLoader.IidRuntimeInfo, out zero);
							bool flag3 = num != 0;
							if (flag3)
							{
								result = false;
							}
							else
							{
								bool flag4 = zero != IntPtr.Zero;
								if (flag4)
								{
									runtimeInfo = (Marshal.GetObjectForIUnknown(zero) as StrongNameVerifier.ClrHostLoader.IClrRuntimeInfo);
									Marshal.Release(zero);
									zero = IntPtr.Zero;
									num = runtimeInfo.GetInterface(ref StrongNameVerifier.ClrHostLoader.ClsidStrongName, ref StrongNameVerifier.ClrHostLoader.IidStrongName, ref zero);
									bool flag5 = num != 0;
									if (flag5)
									{
										result = false;
									}
									else
									{
										bool flag6 = zero != IntPtr.Zero;
										if (flag6)
										{
											strongName = (Marshal.GetObjectForIUnknown(zero) as StrongNameVerifier.ClrHostLoader.IClrStrongName);
											Marshal.Release(zero);
											byte b = 0;
											num = strongName.StrongNameSignatureVerificationEx(filePath, 1, ref b);
											result = (num == 0 && b != 0);
										}
										else
										{
											result = false;
										}
									}
								}
								else
								{
									result = false;
								}
							}
						}
						else
						{
							result = false;
						}
					}
				}
				finally
				{
					bool flag7 = strongName != null;
					if (flag7)
					{
						Marshal.ReleaseComObject(strongName);
						strongName = null;
					}
					bool flag8 = runtimeInfo != null;
					if (flag8)
					{
						Marshal.ReleaseComObject(runtimeInfo);
						runtimeInfo = null;
					}
					bool flag9 = metaHost != null;
					if (flag9)
					{
						Marshal.ReleaseComObject(metaHost);
						metaHost = null;
					}
				}
				return result;
			}

			[global::System.Runtime.InteropServices.ComImport]
			[Guid("D332DB9E-B9B3-4125-8207-A14884F53216")]
			[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
			private interface IClrMetaHost
			{
				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int GetRuntime(string version, ref Guid interfaceId, out IntPtr runtime);

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int MetaHostReserved1(string filePath, StringBuilder buffer, ref uint bufferLength);

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int MetaHostReserved2();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int MetaHostReserved3();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int MetaHostReserved4();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int MetaHostReserved5();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int MetaHostReserved6();
			}

			[global::System.Runtime.InteropServices.ComImport]
			[Guid("BD39D1D2-BA2F-486a-89B0-B4B0CB466891")]
			[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
			private interface IClrRuntimeInfo
			{
				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int RuntimeInfoReserved01();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int RuntimeInfoReserved02();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int RuntimeInfoReserved03();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int RuntimeInfoReserved04();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int RuntimeInfoReserved05();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int RuntimeInfoReserved06();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int GetInterface(ref Guid classId, ref Guid interfaceId, ref IntPtr instance);

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int RuntimeInfoReserved07();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int RuntimeInfoReserved08();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int RuntimeInfoReserved09();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int RuntimeInfoReserved10();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int RuntimeInfoReserved11();
			}

			[global::System.Runtime.InteropServices.ComImport]
			[Guid("9FD93CCF-3280-4391-B3A9-96E1CDE77C8D")]
			[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
			private interface IClrStrongName
			{
				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved01();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved02();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved03();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved04();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved05();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved06();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved07();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved08();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved09();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved10();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved11();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved12();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved13();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved14();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved15();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved16();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved17();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved18();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved19();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved20();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameSignatureVerificationEx(string filePath, byte forceVerification, ref byte wasVerified);

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved21();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved22();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved23();

				[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
				int StrongNameReserved24();
			}
		}
	}
}

using System;
using System.Text;
using System.Threading;
using ValsaVio.Diagnostics;

namespace ValsaVio
{
	namespace Common
	{
		/// <summary>
		/// Util is a static holder class that provides access to basic miscellaneous callable utility
		/// routines that a programmer might need
		/// </summary>
		public sealed class Util
		{
			private static IAnimator _animator;

			/// <summary>
			/// Util is not instantiable
			/// </summary>
			private Util()
			{
			}
		        
		    /// <summary>
		    /// Set the animator to use
		    /// </summary>
		    public static IAnimator Animator
		    {
		        set { _animator = value; }
		    }

			/// <summary>
			/// Checks to see if an animation is currently in progress
			/// </summary>
			public static bool IsAnimating
			{
				// With no animator set, this reports false instead of failing.
				get { if (_animator == null) return false; return _animator.IsAnimating; }
			}
		    
			public static Mutex AnimationMutex
			{
				get { return _animator.AnimationMutex; }
			}

			public static int AnimationFinishedMillis
			{
				get { return 0; }
			}

		    /// <summary>
		    /// Normalize a key path: trim it, lower-case it and strip trailing slashes
		    /// </summary>
		    public static string PrepareKeyPath(string path)
		    {
		        CONSTRAINT.REQUIRE(path != null, "Invalid parameter: 'path' must not be null.");
		        // IsInterned returns null for strings not in the intern pool, so only interned
		        // "/", "." or ".." return early. This keeps "/" from being stripped down to an
		        // empty string.
		        switch (String.IsInterned(path))
		        {
		            case "/":
		            case ".":
		            case "..":
		                return path;
		        }
		        string trimmedPath = path.Trim().ToLower();
		        while (trimmedPath.EndsWith("/"))
		        {
		            trimmedPath = trimmedPath.Substring(0, trimmedPath.Length - 1);
		        }
		        return trimmedPath;
		    }
			
			/// <summary>
			/// Escapes all five XML special characters, so the result fits both element text and
			/// attribute values of either quote style. The builder starts at input length because
			/// the output is never shorter. A null input throws.
			/// </summary>
			public static string EscapeXmlString(string input)
			{
				StringBuilder sb = new StringBuilder(input.Length);
				for (int i = 0; i < input.Length; i++)
				{
					switch (input[i])
					{
						case '<':
							sb.Append("&lt;");
						    break;
						    
						case '>':
							sb.Append("&gt;");
						    break;
						    
						case '&':
							sb.Append("&amp;");
						    break;
						    
						case '\'':
							sb.Append("&apos;");
						    break;

						case '"':
							sb.Append("&quot;");
						    break;
						    
						default:
							sb.Append(input[i]);
						    break;
					}
				}
				return sb.ToString();
			}
			
			/// <summary>
			/// String matching ignores case: "TRUE" and "1" give true. Any other string, such as
			/// "yes", and any other type, such as the integer 1, gives false.
			/// </summary>
			public static bool ObjToBool(object value)
			{
			    if (value == null)
			    	return false;
			    else if (value is bool)
                    return (bool) value;
                else if (value is string)
                    switch ((value as string).ToLower())
                    {
                        case "false":
                        case "0":
                            return false;

                        case "true":
                        case "1":
							return true;
                    }
                return false;
			}
		}
	}    
}

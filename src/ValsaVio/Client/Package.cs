/*
 * Registers each package instance in the global storage tree and finds it again. The constructor
 * finds the class that derives directly from Package, stores the instance as the value of
 * "system/packages/<class>/<name>", both lowercased, and puts that class's full name on the class
 * node. GetPackageInstance reads one entry back by class and id, and GetPackages walks both levels
 * to collect every stored Package.
 */
using ValsaVio.Diagnostics;
using System.Collections;

namespace ValsaVio.Client
{
	public abstract class Package
	{
		// path to package node space
		const string _PACKAGE_PATH_ ="system/packages";

		/// <summary>
		/// The configuration node passed to the constructor.
		/// </summary>
		public IStorageNode Store;
		
		// For internal us ID is calculated via the Name.
		readonly private string _name;
		public int Instance = 0;
		public long ReadBytes = 0;
		public long WriteBytes = 0;
		
		
		public Package(string id, IStorageNode config)
		{
			Store = config;
			_name = id;
			// get the parent classname

			string baseClass;
			System.Type t = this.GetType();
			// Example: for Foo : Bar : Package the loop stops with t = Bar and baseClass "Bar";
			// for Foo deriving from Package directly, t and baseClass are Package itself.
			do
			{
				baseClass = t.BaseType.Name;
				t = t.BaseType;
				if(t.Name.Equals("Package"))
				{
					break;
				}
				if(((System.Type)t.BaseType).Name.Equals("Package"))
				{
					break;
				}
		
			} while(null !=t);
			

		
			// Get the Class we are inherited from (PackageClass.
			IStorageNode node = GlobalStore.Root.createNode(_PACKAGE_PATH_ +"/" + baseClass.ToLower());
		
			// set this packages Mount Point.
			IStorageNode packageStore =node.createNode(Name.ToLower());
			node.value = ((System.Type)t).FullName;
			packageStore.value = this;
		}

		public string Name
		{
			get
			{
				return _name;
			}
		}

		public static Package GetPackageInstance(string packageClass, string id)
		{
			// handle Package Types.
			IStorageNode packages = GlobalStore.Root.createNode(_PACKAGE_PATH_ + "/" + packageClass.ToLower());
			// Both parts are lowercased as in the constructor, so lookup ignores case; null when
			// nothing, or something other than a Package, is stored there.
			Package pkg = packages.createNode(id.ToLower()).value as Package;
			return pkg;
		}
		public static Package[] GetPackages()
		{
			ArrayList packages =  new ArrayList();
			IStorageNode packagetree = GlobalStore.Root.getNode(_PACKAGE_PATH_);
			// Class nodes without children are skipped, as are child nodes whose value is not a
			// Package.
			if (packagetree.numChildren > 0)
			{
				foreach (string pkgKey in packagetree.childrenKeys)
				{
					IStorageNode package = packagetree.getNode(pkgKey);
					if (package.numChildren > 0)
					{
						foreach (string pkgNodeKey in package.childrenKeys)
						{
							Package pkg = package.getNode(pkgNodeKey).value as Package;
							if (null != pkg)
								packages.Add(pkg);
						}
					}
				}
			}

			if ( packages.Count > 0 )
			{
				Package[] ret = new Package[packages.Count];
				int i = 0;
				foreach(Package p in packages)
					ret[i++] = p;
				return ret;
			}
			else
			{
				// Never returns null; an empty array means no packages were found.
				return new Package[0];
			}
		}
	}
}

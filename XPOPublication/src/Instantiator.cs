/*
 * Builds objects from XML: an element name gives the type, resolved through clr-namespace
 * prefixes, and its child elements set properties. FromXml resolves the type, creates it with its
 * parameterless constructor, then assigns properties; nested element values and list items recurse
 * back into FromXml.
 */
using System;
using System.Xml;
using System.Reflection;
using System.Collections;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;

namespace XPOPublication {
	public static class Instantiator {
		/// <summary>
		/// Parses namespaces such as clr-namespace:My.Ns;assembly=MyLib into clrNamespace My.Ns and
		/// an optional assembly MyLib.
		/// </summary>
		static Regex clrNamespaceRegex = new Regex(@"^clr-namespace:(?<clrNamespace>.+?)(;assembly=(?<assembly>.+))?$", RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
		public static Type ExtractType(XmlNode node) {
			string typeName = node.Name;
			string prefix = node.Prefix;
			if(prefix != "") {
				Match match = clrNamespaceRegex.Match(node.NamespaceURI);
				if(match.Success) {
					// Drops the prefix and colon, so ns:Foo becomes My.Ns.Foo, then is
					// assembly-qualified as My.Ns.Foo, MyLib.
					typeName = typeName.Substring(prefix.Length + 1);
					typeName = match.Groups["clrNamespace"].Value + "." + typeName;
					Group assemblyGroup = match.Groups["assembly"];
					if(assemblyGroup != null && assemblyGroup.Success)
						typeName = Assembly.CreateQualifiedName(assemblyGroup.Value, typeName);
				}
			}
			// Without an assembly part, Type.GetType searches only the calling assembly and
			// mscorlib; a null result becomes a TypeInstantiationException.
			Type result = Type.GetType(typeName);
			if(result == null)
				throw new TypeInstantiationException("The type '" + typeName + "' can't be resolved.");
			return result;
		}
		public static object InstantiateType(Type type) {
			return Activator.CreateInstance(type);
		}
		public static object GetTypedValue(XmlNode childNode, Type propertyType) {
			object result = null;
			// Text content is parsed as an enum name or converted with Convert.ChangeType; an
			// element child is built recursively; anything else yields null.
			if(childNode.FirstChild.NodeType == XmlNodeType.Text) {
				if(propertyType.IsEnum)
					result = Enum.Parse(propertyType, childNode.InnerText);
				else
					result = Convert.ChangeType(childNode.InnerText, propertyType);
			} else if(childNode.FirstChild.NodeType == XmlNodeType.Element) {
				result = FromXml(childNode.FirstChild);
			}
			return result;
		}
		public static void AssignPropertyValues(XmlNode node, Type type, object result) {
			foreach(XmlNode childNode in node.ChildNodes) {
				// Empty property elements leave the property at its default.
				if(!childNode.HasChildNodes)
					continue;
				string propertyName = childNode.Name;
				PropertyInfo propInfo = type.GetProperty(propertyName);
				if(propInfo == null)
					throw new TypeInstantiationException("A property named '" + propertyName + "' can't be found on the type '" + type.Name + "'.");
				// A list-typed property given elements is filled through its getter, adding each
				// built item, rather than replaced.
				if(childNode.FirstChild.NodeType == XmlNodeType.Element && propInfo.PropertyType.GetInterface("IList") != null) {
					AddListPropertyElements(childNode, propInfo, result);
				} else {
					object typedValue = GetTypedValue(childNode, propInfo.PropertyType);
					propInfo.SetValue(result, typedValue, null);
				}
			}
		}
		public static void AddListPropertyElements(XmlNode listPropertyNode, PropertyInfo listPropertyInfo, object result) {
			IList list = (IList)listPropertyInfo.GetValue(result, null);
			foreach(XmlNode childNode in listPropertyNode.ChildNodes)
				list.Add(FromXml(childNode));
		}
		public static void AddListPropertyElements(XmlNode listPropertyNode, object result) {
			PropertyInfo listPropertyInfo = result.GetType().GetProperty(listPropertyNode.Name);
			AddListPropertyElements(listPropertyNode, listPropertyInfo, result);
		}
		public static object FromXml(XmlNode node) {
			Type type = ExtractType(node);
			object result = InstantiateType(type);
			AssignPropertyValues(node, type, result);
			return result;
		}
	}
}

using UnityEngine;
using System;
using System.Collections.Generic;

namespace Princess.Utils {

/// <summary>
/// Thrown when a UX element can not found
/// </summary>
public class UXElementNotFoundException : KeyNotFoundException {
	/// <summary>
	/// A null root prints "NULL" instead of throwing while the message is built.
	/// </summary>
	public UXElementNotFoundException(Type t, string name, GameObject root) : base(
		string.Format("Could not find {0} named {1} in {2}", t, name, root == null ? "NULL" : root.name)) {
	}
}

/// <summary>
/// Thrown when a duplicate ux element is found
/// </summary>
public class DuplicateUXElementException : Exception {
	/// <summary>
	/// Unlike the not-found exception, root must not be null here, or building the message throws.
	/// </summary>
	public DuplicateUXElementException(string name, GameObject root) : base(
		string.Format("UX bundle {0} contains duplicate elements named {1}", root.name, name)) {
	}
}

/// <summary>
/// Thrown when an asset fails to load
/// </summary>
public class AssetLoadFailedException : Exception {
	public AssetLoadFailedException(string name, string message) : base(
		string.Format("Failed to load asset {0}, reason: {1}", name, message)) {
	}
}

}

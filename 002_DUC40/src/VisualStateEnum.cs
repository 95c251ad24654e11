/*
 * Four visual states; Invalid comes first, so it is the default value.
 */
using System;
namespace DUC40 {

	public enum VisualStateEnum {
		Invalid,

		Error,

		Progress,

		Good,
	}
}

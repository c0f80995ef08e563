/*
 * Result of exporting one source page: the package root, its HTML file, the asset directory and
 * the list of exported files.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

public sealed record PagePackageExportResult(
	Uri SourceUrl,
	DirectoryInfo PackageRoot,
	FileInfo HtmlFile,
	DirectoryInfo AssetRoot,
	IReadOnlyList<ExportedFile> Files);

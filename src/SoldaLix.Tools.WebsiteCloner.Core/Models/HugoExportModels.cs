/*
 * Records for a Hugo export: each page carries its Markdown body and front-matter string pairs,
 * and the manifest groups the pages with the exported asset files, the destination root and the
 * manifest file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

public sealed record HugoContentPage(
	string SourceUrl,
	string ContentPath,
	string Title,
	string MarkdownBody,
	IReadOnlyDictionary<string, string> FrontMatter);

public sealed record HugoExportManifest(
	DateTimeOffset ExportedAtUtc,
	DirectoryInfo DestinationRoot,
	IReadOnlyList<HugoContentPage> Pages,
	IReadOnlyList<ExportedFile> Assets,
	FileInfo ManifestFile);

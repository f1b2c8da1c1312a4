/*
 * Builds an in-memory tree of a directory, where each node holds its own files and its subfolder
 * nodes. get_children fills the tree and also records each scanned folder's files in a
 * caller-supplied dictionary keyed by folder path. find_child_file then searches the filled tree
 * by file name. The constructor only sets the path and empty lists, so get_children must run
 * before any lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Product.Package
{
    public class FolderProcessing {
        public string folder_path;
        public string folder_name;
        public List<ChildFile> children_files;
        public List<FolderProcessing> children_folders;

        public class ChildFile
        {
            public string file_path;
            public string file_name;
            public FileInfo file_info;
            public string md5;
            public ChildFile(string parent_path, string name)
            {
                this.file_path = Path.Combine(parent_path, name);
                this.file_name = name;
                this.file_info = new FileInfo(this.file_path);
            }
        }

        public FolderProcessing(string folder_path) {
            this.folder_path = folder_path;
            this.folder_name = Path.GetFileName(folder_path);
            this.children_files = new List<ChildFile>();
            this.children_folders = new List<FolderProcessing>();
        }

        /// <summary>
        /// Only scans subfolders already in children_folders, so it does nothing unless
        /// get_children has filled that list first.
        /// </summary>
        public void get_subfolders(bool expand_subfolders, Dictionary<string, List<ChildFile>> all_children) {
            foreach (FolderProcessing subfolder in this.children_folders) {
                subfolder.get_children(expand_subfolders, all_children);
            }
        }

        public void get_children(bool expand_subfolders, Dictionary<string, List<ChildFile>> all_children) {
            // Dictionary.Add throws if this path is already a key, and it sits outside the try
            // blocks, so reusing one dictionary across overlapping or repeated scans raises an
            // exception.
            all_children.Add(this.folder_path, new List<ChildFile>());

            // Any failure while listing files is swallowed, leaving this folder's file list
            // partial or empty, and the subfolder scan below still runs.
            try
            {
                if (Directory.Exists(this.folder_path))
                {
                    string[] files = Directory.GetFiles(this.folder_path);
                    foreach (string subfile in files)
                    {
                        ChildFile child_file = new ChildFile(this.folder_path, Path.GetFileName(subfile));
                        this.children_files.Add(child_file);
                        all_children[this.folder_path].Add(child_file);
                    }
                }
            }
            catch (Exception) { }

            try
            {
                if(Directory.Exists(this.folder_path))
                {
                    string[] directory_entries = Directory.GetDirectories(this.folder_path);
                    foreach (string subfolder_entry in directory_entries)
                    {
                        this.children_folders.Add(new FolderProcessing(subfolder_entry));
                    }
                    // When false, subfolder nodes are created but left unscanned, so they have no
                    // files and no dictionary entry.
                    if(expand_subfolders) {
                        foreach (FolderProcessing subfolder in this.children_folders)
                        {
                            subfolder.get_children(expand_subfolders, all_children);
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Checks this folder's files before recursing into subfolders in list order. It returns
        /// the first exact, case-sensitive name match, or null if nothing matches.
        /// </summary>
        public ChildFile find_child_file(string file_name)
        {
            foreach (ChildFile entry in this.children_files)
            {
                if(entry.file_name == file_name) {
                    return entry;
                }
            }

            foreach (FolderProcessing folder in this.children_folders)
            {
                ChildFile file = folder.find_child_file(file_name);
                if(file != null) {
                    return file;
                }
            }
            return null;
        }
    }
}

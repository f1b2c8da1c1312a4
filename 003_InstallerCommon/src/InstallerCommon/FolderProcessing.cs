/*
 * Builds an in-memory tree of a directory and its files. At the same time it fills a
 * caller-supplied dictionary that maps each visited folder path to the files directly inside it. A
 * FolderProcessing is created for a root path, and get_children or get_children_long_path lists
 * that folder's files and immediate subfolders, recursing when asked. get_subfolders lists one
 * more level from subfolders already collected. Listing errors are swallowed per folder, so
 * unreadable parts simply end up with empty lists, and find_child_file then searches the built
 * tree by file name.
 */
using System.IO;
using System.Collections.Generic;
namespace InstallerCommon
{
    /// <summary>
    /// Each instance is one folder node. Its two child lists are filled only by the get_children
    /// methods, which append without clearing, so listing the same node twice duplicates its
    /// entries.
    /// </summary>
    public class FolderProcessing
    {
        public string folder_path;
        public string folder_name;
        public List<ChildFile> children_files;
        public List<FolderProcessing> children_folders;
        public FolderProcessing(string folder_path)
        {
            this.folder_path = folder_path;
            // GetFileName returns the last path segment, so a path that ends in a separator gives
            // an empty folder_name.
            this.folder_name = System.IO.Path.GetFileName(folder_path);
            this.children_files = new List<ChildFile>();
            this.children_folders = new List<FolderProcessing>();
        }
        /// <summary>
        /// Expects children_folders to have been collected by an earlier get_children(false) call.
        /// If those subfolders were already expanded, their paths are already keys in all_children,
        /// and the Add in get_children throws out of this method.
        /// </summary>
        public void get_subfolders(bool expand_subfolders, Dictionary<string, List<ChildFile>> all_children)
        {
            foreach( FolderProcessing subfolder in this.children_folders)
            {
                subfolder.get_children(expand_subfolders, all_children);
            }
        }

        /// <summary>
        /// Dictionary.Add throws on a path that is already present. For the root node that
        /// exception reaches the caller. For a subfolder it is caught by the parent's catch below,
        /// which also skips the parent's remaining subfolders.
        /// </summary>
        public void get_children(bool expand_subfolders, Dictionary<string, List<ChildFile>> all_children)
        {
            // add this folders path to the list
            all_children.Add(folder_path, new List<ChildFile>());

            // add our children files
            try
            {
                // The existence check makes a missing folder end up as a key with an empty list
                // rather than an exception.
                if (System.IO.Directory.Exists(folder_path))
                {
                    foreach (var file_name in System.IO.Directory.GetFiles(folder_path))
                    {
                        // GetFiles returns full paths, so only the name is kept and the path is
                        // rebuilt from folder_path. Stored file paths therefore use the same form
                        // as the dictionary key.
                        ChildFile item = new ChildFile(folder_path, Path.GetFileName(file_name));
                        this.children_files.Add(item);
                        all_children[folder_path].Add(item);
                    }
                }
            }
            catch (System.Exception)
            {
                //eat it to alleviate access denied issues
            }
            // add our children folders
            try
            {
                // Folders are listed in a separate try, so a failure while reading the files does
                // not stop subfolders from being found.
                if (System.IO.Directory.Exists(folder_path))
                {
                    foreach (var child_folder_path in System.IO.Directory.GetDirectories(folder_path))
                    {
                        children_folders.Add(new FolderProcessing(Path.Combine(folder_path, Path.GetFileName(child_folder_path))));
                    }

                    // Recursion starts only after every immediate subfolder is collected, so the
                    // tree fills depth-first in listing order. Each subfolder catches its own
                    // listing errors.
                    if( expand_subfolders )
                    {
                        foreach(var folder in children_folders)
                        {
                            folder.get_children(expand_subfolders, all_children);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                //eat it to alleviate access denied issues
            }
        }

        /// <summary>
        /// Same walk as get_children, except that the existence check and the listings use the path
        /// returned by Utils.GetLongPath. Dictionary keys, node paths and ChildFile paths keep
        /// folder_path as given.
        /// </summary>
        public void get_children_long_path(bool expand_subfolders, Dictionary<string, List<ChildFile>> all_children)
        {
            // add this folders path to the list
            all_children.Add(folder_path, new List<ChildFile>());

            // add our children files
            try
            {
                int offset;
                string use_long_path = Utils.GetLongPath(folder_path, out offset);
                if (System.IO.Directory.Exists(use_long_path))
                {
                    foreach (var file_name in System.IO.Directory.GetFiles(use_long_path))
                    {
                        ChildFile item= new ChildFile(folder_path, Path.GetFileName(file_name));
                        this.children_files.Add(item);
                        all_children[folder_path].Add(item);
                    }
                }
            }
            catch (System.Exception)
            {
                //eat it to alleviate access denied issues
            }
            // add our children folders
            try
            {
                int offset;
                string use_long_path = Utils.GetLongPath(folder_path, out offset);
                if (System.IO.Directory.Exists(use_long_path))
                {
                    foreach (var child_folder_path in System.IO.Directory.GetDirectories(use_long_path))
                    {
                        children_folders.Add(new FolderProcessing(Path.Combine(folder_path, Path.GetFileName(child_folder_path))));
                    }

                    if( expand_subfolders )
                    {
                        foreach(var folder in children_folders)
                        {
                            folder.get_children(expand_subfolders, all_children);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                //eat it to alleviate access denied issues
            }
        }

        /// <summary>
        /// Depth-first search by exact, case-sensitive name: this node's files first, then each
        /// subfolder in list order. The first match wins, and null means no match. Only nodes that
        /// have already been listed are searched.
        /// </summary>
        public ChildFile find_child_file(string file_name)
        {
            foreach (var file in this.children_files)
            {
                if (file.file_name == file_name)
                {
                    return file;
                }
            }
            foreach (var folder in this.children_folders)
            {
                var resp = folder.find_child_file(file_name);
                if (resp != null)
                {
                    return resp;
                }
            }
            return null;
        }

        /// <summary>
        /// Holds one file's combined path, its bare name and a FileInfo built from that path. The
        /// constructor leaves md5 null.
        /// </summary>
        public class ChildFile
        {
            public string file_path;
            public string file_name;
            public System.IO.FileInfo file_info;
            public string md5;
            public ChildFile(string parent_path, string name)
            {

                this.file_path = Path.Combine(parent_path, name);
                this.file_name = name;
                this.file_info = new FileInfo(file_path);
            }
        }
    }
}

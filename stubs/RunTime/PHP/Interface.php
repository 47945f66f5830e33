<?php
// Stand-in for the host's PHP bridge, started by DoAction in this folder as
//   php.exe -c php.ini Interface.php "<URL-encoded script path>" "<URL-encoded serialized variables, or a file holding them>"
// The user's script sees the chosen variables as the array $vars and changes them in place; then
// serialize($vars) is printed after whatever the script itself printed.
$data = @is_file($argv[2]) ? file_get_contents($argv[2]) : $argv[2];
$vars = unserialize(urldecode($data));
include urldecode($argv[1]);
echo serialize($vars);

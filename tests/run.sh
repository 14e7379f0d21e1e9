#!/usr/bin/env bash
# Builds CheckExactiveAccount with its stand-ins, then runs it under Mono as its users do, as root
# with no arguments, on small stand-in computers, and checks its exit code and output.
set -u
cd "$(dirname "$0")/.."
dotnet build src/CheckExactiveAccount -nologo -v q || exit 1
exe=src/CheckExactiveAccount/bin/Debug/net48/CheckExactiveAccount.exe
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
export WINDOWS_STANDIN_COMPUTER=$work/computer.txt
passed=0 failed=0

# A computer where ExactiveUser is installed as expected; each case changes it with sed.
computer='user|ExactiveUser|0x10201|S-1-5-21-7-8-9-1001|Administrators,Users
group|Administrators|S-1-5-32-544
group|Users|S-1-5-32-545
service|Exactive|Exactive Series software|.\ExactiveUser
rights|S-1-5-21-7-8-9-1001|SeServiceLogonRight,SeDenyInteractiveLogonRight,SeDenyNetworkLogonRight,SeDenyBatchLogonRight,SeDenyRemoteInteractiveLogonRight'

# check <name> <sed script for the computer> <exit code> [<text in the output> | !<text not in it>]...
# The program is started as run=(...) says.
run=(mono "$exe")
check()
{
	local name=$1 code=$3 text out rc fault=""
	sed "$2" <<< "$computer" > "$WINDOWS_STANDIN_COMPUTER"
	shift 3
	out=$("${run[@]}" 2>&1)
	rc=$?
	[ "$rc" = "$code" ] || fault="exit code $rc, not $code"
	for text in "$@"; do
		if [ "${text:0:1}" = "!" ]; then
			! grep -qF -- "${text:1}" <<< "$out" || fault="$fault; printed: ${text:1}"
		else
			grep -qF -- "$text" <<< "$out" || fault="$fault; missing: $text"
		fi
	done
	if [ -z "$fault" ]; then
		passed=$((passed + 1)); echo "pass: $name"
	else
		failed=$((failed + 1)); echo "FAIL: $name: ${fault#; }"; echo "$out" | sed 's/^/	/'
	fi
}

# Outcomes 0 to 3.
check "installed as expected" '' 0 'running with under the user account "ExactiveUser".' \
	'The user account "ExactiveUser" is installed as expected.'
check "no user account" '/^user|/d' 1 'This system does not have a user account named "ExactiveUser".' \
	'!has not been probed'
check "modified: a required flag missing" 's/0x10201/0x10200/' 2 \
	'"ExactiveUser" has been modified in a way that may disable normal operation.' \
	'A reinstallation of Exactive Series software' '!installed as expected'
check "disabled" 's/0x10201/0x10203/' 3 'The user account "ExactiveUser" is disabled.' \
	'!has been modified' '!installed as expected'

# Flags, and the local Administrators group.
check "modified: a flag from modifiedFlags set" 's/0x10201/0x10211/' 2 \
	'"ExactiveUser" has been modified in a way that may disable normal operation.'
check "disabled wins over modified, even outside Administrators" 's/0x10201/0x10012/; s/Administrators,//' 3 \
	'is disabled.' 'is not in the local Administrators group.' '!may disable normal operation'
check "not in Administrators" 's/Administrators,//' 2 \
	'The user account "ExactiveUser" is not in the local Administrators group.' '!may disable normal operation'

# Logon rights.
check "SeServiceLogonRight missing" 's/|SeServiceLogonRight,/|/' 2 \
	'"ExactiveUser" has been modified in a way that it does not allow a logon as a service.' '!opportunity of logins'
check "SeDenyServiceLogonRight held" '/^rights|/s/$/,SeDenyServiceLogonRight/' 2 'does not allow a logon as a service.'
check "a deny right missing" 's/SeDenyBatchLogonRight,//' 2 \
	'"ExactiveUser" has been modified in a way access that offers the opportunity of logins not only by a Windows service.' \
	'!does not allow a logon as a service'

# The service and the forms of its account.
check "no service" '/^service|/d' 0 \
	'No Windows service belonging to "Exactive Series software" is installed on this computer.' 'installed as expected.'
check "blank service account" 's/|\.\\ExactiveUser/|  /' 0 'No Windows service belonging to' 'installed as expected.'
check 'NT AUTHORITY\LocalService' 's/SeDenyBatchLogonRight,//; s/|\.\\ExactiveUser/|NT AUTHORITY\\LocalService/' 2 \
	'under the user account "LOCAL SERVICE".' 'running under a different' '!has not been probed' '!A reinstallation'
check 'BUILTIN\Users' 's/SeDenyBatchLogonRight,//; s/|\.\\ExactiveUser/|BUILTIN\\Users/' 2 \
	'under the user account "BUILTIN\Users".' 'running under a different' 'has not been probed'
check 'BUILTIN\Users, no user account' '/^user|/d; s/|\.\\ExactiveUser/|BUILTIN\\Users/' 1 \
	'does not have a user account named' 'has not been probed'
check 'unusable a\b\c, printed as it is' 's/SeDenyBatchLogonRight,//; s/|\.\\ExactiveUser/|a\\b\\c/' 2 \
	'under the user account "a\b\c".' '!running under a different' '!A reinstallation'

# Error paths: arguments, and no administrator.
run=(mono "$exe" /check)
check "an argument" '' 10 'No arguments to this program are processed, please remove them from command line.' \
	'As return value, 0 will indicate a proper installation of ExactiveUser,' \
	'1 indicates a missing ExactiveUser, 2 indicates a modification, 3 a disabled account.' '!installed as expected'
cp "$(dirname "$exe")"/* "$work" && chmod -R a+rX "$work"
run=(runuser -u nobody -- mono "$work/CheckExactiveAccount.exe")
check "not run as administrator" '' 10 'Please, run this program as administrator.' '!installed as expected'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]

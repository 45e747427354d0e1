#!/usr/bin/env python3
# Stand-in for the content CDN (cdn.mt-content.example, test.mt-content.example) and the
# log-upload S3 buckets (mtech-upload-log, mt-upload-log-test): one moto S3 server on 127.0.0.1.
# The CDN buckets get the tree in content/<bucket>/ at start, public-read; a folder named X.zip
# is uploaded zipped under its name. Usage: python3 server.py [PORT] (or MT_SERVER_PORT; 5000).
# python3 server.py PORT --load TREE puts a tree laid out as content/ (e.g. content-v2) over the running server.
import io
import os
import sys
import threading
import zipfile

import boto3
from botocore.config import Config
from moto.server import ThreadedMotoServer

CDN_BUCKETS = ["cdn.mt-content.example", "test.mt-content.example"]
LOG_BUCKETS = ["mtech-upload-log", "mt-upload-log-test"]
CONTENT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "content")


def zipped(folder):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        for root, dirs, files in os.walk(folder):
            dirs.sort()
            for name in sorted(files):
                path = os.path.join(root, name)
                z.write(path, os.path.relpath(path, folder).replace(os.sep, "/"))
    return buf.getvalue()


def load(s3, bucket, tree=CONTENT):
    top = os.path.join(tree, bucket)
    for root, dirs, files in os.walk(top):
        objects = [(d, zipped(os.path.join(root, d))) for d in dirs if d.endswith(".zip")]
        dirs[:] = [d for d in dirs if not d.endswith(".zip")]
        for name in files:
            with open(os.path.join(root, name), "rb") as f:
                objects.append((name, f.read()))
        for name, body in objects:
            key = os.path.relpath(os.path.join(root, name), top).replace(os.sep, "/")
            s3.put_object(Bucket=bucket, Key=key, Body=body, ACL="public-read")


def client(port):
    return boto3.client("s3", endpoint_url=f"http://127.0.0.1:{port}", region_name="us-east-1",
                        aws_access_key_id="stub", aws_secret_access_key="stub",
                        config=Config(s3={"addressing_style": "path"}))


def main():
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("MT_SERVER_PORT", "5000"))
    if sys.argv[2:3] == ["--load"]:
        tree = os.path.join(os.path.dirname(CONTENT), sys.argv[3])
        for bucket in CDN_BUCKETS:
            if os.path.isdir(os.path.join(tree, bucket)):
                load(client(port), bucket, tree)
        return
    server = ThreadedMotoServer(ip_address="127.0.0.1", port=port)
    server.start()
    s3 = client(port)
    for bucket in CDN_BUCKETS + LOG_BUCKETS:
        s3.create_bucket(Bucket=bucket)
    for bucket in CDN_BUCKETS:
        if os.path.isdir(os.path.join(CONTENT, bucket)):
            load(s3, bucket)
    print(f"ready http://127.0.0.1:{port}/", flush=True)
    try:
        threading.Event().wait()
    except KeyboardInterrupt:
        server.stop()


if __name__ == "__main__":
    main()
